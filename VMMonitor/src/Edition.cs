/*
 * Holds the product's fixed identity and privacy texts and resolves paths, named-event names, the
 * local port and update checks. Several of these can be overridden through environment variables.
 * VMMON_DESKTOP_DATA switches to a separate data folder and marks a fixture run, which also scopes
 * event names to that folder. PCMON_RELAY_URL pointing at a loopback address turns updates off,
 * and PCMON_PORT replaces the default port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Cache;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace VMMonitor {
	internal static class Edition {
		const string PairingPrivacy = "При привязке реле по публичному сетевому адресу определяет примерный регион выхода телефона в интернет и показывает его на телефоне и ПК. При VPN может отображаться регион его сервера. К ПК можно привязать один телефон одновременно, а без отметки «Запомнить устройство» доступ действует до одного часа. Индекс дисков хранится на ПК. При подключении через сервер запрошенные телефоном имена, размеры файлов и папок и команды управления ими проходят через этот сервер. При обмене через реле через него проходят имена и содержимое передаваемых файлов. Если нет подтверждённой локальной связи с телефоном, сервер временно хранит имя и содержимое выбранного на ПК файла для привязанного телефона. На привязанный ПК доступно до 25 ГиБ временного хранилища. После отказа, подтверждения получения с проверкой SHA-256 или по истечении трёх суток с постановки файла в очередь серверная копия удаляется.";
		public const string Name = "VM monitoring";
		public const string Key = "VMMonitor";
		public const string Origin = "https://monitor.example";
		public static readonly string[] UpdateOrigins = new[] { "https://updates.monitor.example", Origin };
		/// <summary>
		/// Privacy contains the whole of PairingPrivacy in its middle.
		/// </summary>
		public const string Privacy = "На ПК сохраняются измерения загрузки, температуры, дисковых и сетевых скоростей, имя ПК, привязки и журнал действий. Для связи с телефонами сервер monitor.example получает идентификатор ПК, имя, локальный адрес и порт, данные сетевого адаптера для пробуждения по локальной сети, отпечаток сертификата и диагностические показатели. Администраторы могут просматривать диагностические графики. Минутные диагностические измерения хранятся на сервере 30 дней. Привязанный телефон может получить сведения о выбранных владельцем программах, установленных лимитах и видеокартах. При подключении из внешней сети запросы телефона и ответы ПК проходят через сервер. Переписка со службой поддержки хранится на сервере 90 дней. Ключи доступа используются для проверки устройств. " + PairingPrivacy + " На телефоне кэш графиков очищается каждые три дня. Удаление истории доступно на ПК и привязанном телефоне. Запросы по данным и конфиденциальности принимает встроенная поддержка.";
		public static string Profile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalvoVia", Key); } }
		public static string DesktopProfile { get { return Environment.GetEnvironmentVariable("VMMON_DESKTOP_DATA") ?? Path.Combine(Profile, "desktop"); } }
		/// <summary>
		/// An unset or unparsable variable fails TryCreate, so updates stay on.
		/// </summary>
		public static bool SkipUpdate { get { return Uri.TryCreate(Environment.GetEnvironmentVariable("PCMON_RELAY_URL"), UriKind.Absolute, out Uri relay) && relay.IsLoopback; } }
		public static bool IsFixture { get { return !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("VMMON_DESKTOP_DATA")); } }
		public static string EventName(string channel) {
			string scope = "";
			if (IsFixture) {
				// In fixture runs the name gets "." plus the first 16 hex digits of the SHA-256 of
				// the uppercased full data path. Separate data folders therefore get separate
				// events, while the same folder written in different case gets the same one.
				using (SHA256 hash = SHA256.Create()) scope = "." + BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(DesktopProfile).ToUpperInvariant()))).Replace("-", "").Substring(0, 16);
			}
			// Outside fixture runs the scope is empty, so the name is fixed per channel.
			return @"Local\DalvoVia.VMMonitor." + channel + ".2" + scope;
		}
		/// <summary>
		/// Non-numbers and values outside 1–65535 fall back to 18764, so "0" or "70000" both give
		/// 18764.
		/// </summary>
		public static int AgentPort { get { return int.TryParse(Environment.GetEnvironmentVariable("PCMON_PORT"), out int value) && value > 0 && value <= 65535 ? value : 18764; } }
		/// <summary>
		/// Redirects are not followed, so a redirect comes back as the response itself instead of
		/// leading to another address.
		/// </summary>
		public static HttpClientHandler UpdateHandler() { return new HttpClientHandler { AllowAutoRedirect = false }; }
		public static bool PackageUrl(Uri url, Version version) { return version.Build >= 0 && version.Revision < 0 && UpdateOrigins.Any(origin => url.OriginalString == origin + "/downloads/VMMonitor-Windows-" + version + "-x64.msi"); }
		public static void ConfigureAgent(ProcessStartInfo info) {}
	}
}
