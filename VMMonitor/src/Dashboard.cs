/*
 * Builds the history tab of the dashboard window and the processor temperature diagnostics.
 * DrawHistory filters the shared history rows and builds a layout key from the hardware data, the
 * chosen group and the current selections. It rebuilds the chart cards only when that key changes;
 * otherwise it only feeds the visible rows to the plots already on screen. Each group's builder
 * calls AddChart, which registers its plot in metricPlots and opens a maximized copy, tracked in
 * expandedPlot, on double-click. The sensor section reports the reader state to the local agent
 * through a chain of ordered requests and builds a diagnostic dialog. It also runs the elevated CPU
 * temperature helper over a named pipe and hands its live reading to the temperature chart.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.IO.Pipes; using System.Linq; using System.Net.Http; using System.Runtime.InteropServices;
using System.Text; using System.Threading; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives;
using System.Windows.Input; using System.Windows.Media; using Controls = System.Windows.Controls; using MessageBox = System.Windows.MessageBox; using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel; using Timer = System.Windows.Threading.DispatcherTimer; using UserControl = System.Windows.Controls.UserControl; using Window = System.Windows.Window;
using Clipboard = System.Windows.Clipboard;
using System.Net.NetworkInformation; using System.Security.Principal; using Win32Exception = System.ComponentModel.Win32Exception;
namespace VMMonitor {
internal sealed partial class Dashboard:Window {
// ── History charts ────────────────────────────────────
/// <summary>
/// nextHistory is the UTC time the next history refresh is due, and historyBusy keeps one refresh
/// running at a time.
/// </summary>
DateTime nextHistory; bool historyBusy;
TextBlock graphPeriod; StackPanel chartCards;
/// <summary>
/// group is the chart group 0–5 (processor, memory, graphics, disks, network, characteristics),
/// corePage the page of eight logical processors, and chartLayout the key of the cards on screen;
/// null makes DrawHistory rebuild them.
/// </summary>
int group, corePage; bool showCores; string selectedGpu, selectedDisk, chartLayout; Plot expandedPlot;
readonly string[] groupNames={"Процессор","Память","Видеокарты","Диски","Сеть","Характеристики"};
/// <summary>
/// Turns bytes per second into the charts' МиБ/с.
/// </summary>
const double MiB=1.0/1048576;
/// <summary>
/// The history keys whose charts list the processes of the selected point, by process kind.
/// </summary>
static readonly Dictionary<string,string> processKinds=new Dictionary<string,string>{{"cpu_percent","cpu"},{"ram_percent","ram"},{"gpu_percent","gpu"},{"util_gpu","gpu"},{"busy_percent","disk"}};
// ── CPU temperature reader ────────────────────────────
/// <summary>
/// The pipe to cpu-sensors\VMMonitorCpuThermal.exe; replies are matched to "sample" lines by
/// order, so cpuSampling keeps one request in flight.
/// </summary>
NamedPipeServerStream cpuSensorPipe; StreamReader cpuSensorReader; StreamWriter cpuSensorWriter; bool cpuSensorStarting, cpuSensorNeedsElevation, cpuSampling;
TextBlock cpuSensorLabel, cpuChartHint; Button cpuSensorButton, cpuChartButton;
/// <summary>
/// cpuReportedState is the last state/driver/code key sent to the agent; cpuLibraryVersion stays
/// null until the sensor library's version has been read.
/// </summary>
string cpuReportedState, cpuLibraryVersion;
/// <summary>
/// The latest reader values by LiveCpuKey, and the UTC moment they were sampled.
/// </summary>
Dictionary<string,object> cpuLive; DateTime cpuLiveAt;
/// <summary>
/// Maps device id to a display label. The category "gpus" reads the graphics list; any other
/// category reads the disk io map. Graphics labels are numbered in order of insertion, so the first
/// id becomes "GPU 1 · name", and empty ids are skipped.
/// </summary>
Dictionary<string,string> Equipment(string category){
    Dictionary<string,string> result=new();
    if(category=="gpus") foreach(Dictionary<string,object> gpu in Data.Rows(Map(hardware,"gpu"),"gpus")){string id=Data.L(gpu,"id","");if(id.Length>0)result[id]="GPU "+(result.Count+1)+" · "+Data.L(gpu,"name",id);}
    else foreach(KeyValuePair<string,object> item in Map(Map(hardware,"disks"),"io")??new Dictionary<string,object>())if(item.Value is Dictionary<string,object> io)result[item.Key]=Data.L(io,"model",item.Key);
    // Ids seen only in the history details are added with the id as their label, so those devices
    // can still be chosen. Ids already known keep their hardware label.
    foreach(Dictionary<string,object> row in history)foreach(string key in Map(Map(row,"details"),category)?.Keys??Enumerable.Empty<string>())if(!result.ContainsKey(key))result[key]=key;
    return result;
}
/// <summary>
/// Runs only on tab 0 and only after chartCards exists.
/// </summary>
void DrawHistory(){
    if(tab!=0||chartCards==null)return;
    // With SkipEmptyGraphs on, a row is kept only when ram_percent and count are above zero. A
    // missing count defaults to 1 and is kept; a missing ram_percent is NaN, fails the comparison
    // and is dropped.
    List<Dictionary<string,object>> visible=Data.SkipEmptyGraphs?history.Where(r=>Data.N(r,"ram_percent",double.NaN)>0&&Data.N(r,"count",1)>0).ToList():history;
    // The period runs from the first to the last visible row. It is blank when no rows are visible
    // and on the characteristics group (5).
    graphPeriod.Text=visible.Count==0||group==5?"":Data.LocalTime(Data.N(visible[0],"ts")).ToString("dd.MM HH:mm")+" — "+Data.LocalTime(Data.N(visible[visible.Count-1],"ts")).ToString("dd.MM HH:mm");
    expandedPlot?.Set(visible);
    var cpu=Map(hardware,"cpu");string cpuModel=Data.L(cpu,"model","Процессор");
    // The core count is the larger of the reported logical count and the longest per-row cpu
    // details array. corePage is clamped to 0..(cores-1)/8, so 20 cores allow pages 0 to 2, and 0
    // cores give page 0 through integer division.
    int cores=Math.Max((int)Data.N(cpu,"cores_logical"),visible.Select(r=>ArrayOf(Map(r,"details"),"cpu")?.Count??0).DefaultIfEmpty(0).Max());corePage=Math.Max(0,Math.Min(corePage,(cores-1)/8));
    var devices=group==2?Equipment("gpus"):group==3?Equipment("disks"):new Dictionary<string,string>();
    // Archive mode is on when some row has an aggregate gpu_percent but no per-device gpus
    // details.
    bool archive=group==2&&history.Any(r=>!double.IsNaN(Data.N(r,"gpu_percent",double.NaN))&&(Map(Map(r,"details"),"gpus")?.Count??0)==0);
    // The paging source comes from the hardware data, else from the last visible row that names
    // one. It can be null when no row names a source.
    var memory=Map(hardware,"ram");string networkKey=NetworkTitle();string pagingSource=Data.L(Map(hardware,"paging"),"source","");if(pagingSource.Length==0)pagingSource=visible.Select(r=>Data.L(Map(Map(r,"details"),"paging"),"source","")).LastOrDefault(s=>s.Length>0);
    string limitKey=group==2?string.Join("|",devices.Keys.Select(id=>TemperatureLimit("gpu",id))):group==0?TemperatureLimit("cpu"):"";
    // The key holds everything that changes which cards exist. A redraw with an unchanged key only
    // pushes data, so live updates don't rebuild the controls.
    string layout=Data.Serialize(new{group,model=cpuModel,limits=limitKey,cores=CpuSpecs(cpu),ram=Data.N(memory,"total"),memoryModel=MemoryModel(memory),network=networkKey,pagingSource,coreCount=cores,showCores,corePage,devices,selectedGpu,selectedDisk,archiveGpu=archive});
    // Group 5 always rebuilds. Clearing metricPlots together with the children keeps only the
    // current plots receiving data.
    if(group==5||layout!=chartLayout){chartLayout=layout;metricPlots.Clear();chartCards.Children.Clear();switch(group){case 0:CpuCharts(cpu,cpuModel,cores);break;
    case 1:AddChart(chartCards,MemoryModel(memory),Capacity(Data.N(memory,"total",double.NaN))+" · занятая память","%",Flat("ram_percent","Используется",Look.Blue));
    // A paging chart appears only for the two sources it has labels for.
    if(pagingSource=="windows_pages"||pagingSource=="linux_swap")PagingChart(pagingSource);
    break;case 2:GpuCharts(devices,archive);break;case 3:DiskCharts(devices);break;case 4:AddChart(chartCards,networkKey,"Скорость входящего трафика","МиБ/с",Flat("net_down_bps","Приём",Look.Accent,MiB));AddChart(chartCards,networkKey,"Скорость исходящего трафика","МиБ/с",Flat("net_up_bps","Отправка",Look.Blue,MiB));break;case 5:Characteristics();break;}}
    UpdateCpuChartSensorHint();
    // Runs whether or not a rebuild happened, so new history rows reach every registered plot.
    foreach(Plot plot in metricPlots)plot.Set(visible);PaintLiveCpu();
}
/// <summary>
/// Plots pages moved in and out per second, with wording chosen for the Linux or Windows source.
/// </summary>
void PagingChart(string source) {bool linux=source=="linux_swap";AddChart(chartCards,MemoryModel(Map(hardware,"ram")),linux?"Linux · обмен страницами со swap":"Windows · обмен страницами с диском, включая отображённые файлы","стр./с",
    Paging("in_pages_s",linux?"Из swap в ОЗУ":"С диска в ОЗУ",Look.Accent),Paging("out_pages_s",linux?"Из ОЗУ в swap":"Из ОЗУ на диск",Look.Blue));}
/// <summary>
/// Returns the bottom source row so callers can put their own controls in it, as CpuCharts does.
/// The plot's callback rewrites the reading text, the caption with the unit now shown, and the
/// large value.
/// </summary>
DockPanel AddChart(Panel parent,string model,string metric,string unit,params Series[] series){var card=Column();var head=new DockPanel();
    var value=Look.Label("—",30,Look.Paper,true);value.FontFamily=Aureolin.Mono;value.Margin=new Thickness(12,0,0,0);DockPanel.SetDock(value,Controls.Dock.Right);head.Children.Add(value);
    var names=Column();names.Children.Add(Look.Label(metric,18,Look.Paper,true));var caption=Look.Label(model,13,Look.Muted,false);caption.Margin=new Thickness(0,4,0,0);names.Children.Add(caption);
    head.Children.Add(names);card.Children.Add(head);var reading=Look.Label("",12,Look.Muted,false);reading.FontFamily=Aureolin.Mono;reading.VerticalAlignment=VerticalAlignment.Center;
    var plot=new Plot(model+" · "+metric,unit,series,(text,shownUnit,primary)=>{reading.Text=text;caption.Text=model+"  ·  "+shownUnit;value.Text=primary;});
    // A legend is added only when more than one series shares the chart.
    if(series.Length>1){var legend=Row();foreach(var line in series){var label=Look.Label("━  "+line.Name,12,line.Color,false);label.Margin=new Thickness(0,0,18,0);legend.Children.Add(label);}card.Children.Add(legend);}
    // Only one full-screen view can be open at a time; a second double-click while expandedPlot is
    // set does nothing.
    plot.PreviewMouseLeftButtonDown+=(s,e)=>{if(e.ClickCount!=2||expandedPlot!=null)return;e.Handled=true;var screen=new Window{Owner=this,Title=metric,WindowStyle=WindowStyle.None,WindowState=WindowState.Maximized,Background=Look.Brush(Look.Base),ShowInTaskbar=false};
        var panel=new DockPanel{Margin=new Thickness(24)};var close=Look.Filter("Свернуть",()=>screen.Close(),false);DockPanel.SetDock(close,Controls.Dock.Top);panel.Children.Add(close);
        var fullScreenTitle=Look.Label(metric,20,Look.Paper,true);DockPanel.SetDock(fullScreenTitle,Controls.Dock.Top);panel.Children.Add(fullScreenTitle);
        // The expanded plot repeats DrawHistory's row filter so it opens with the same data. The
        // process list follows the first series' ProcessKind and is left out when HistoryProcesses
        // returns null.
        var expanded=new Plot(model,unit,series,(text,shown,primary)=>fullScreenTitle.Text=metric+"  ·  "+text){Height=double.NaN};expandedPlot=expanded;var expandedProcesses=HistoryProcesses(expanded,series[0].ProcessKind);if(expandedProcesses!=null){var expandedProcessScroll=new ScrollViewer{Content=expandedProcesses,MaxHeight=220,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};DockPanel.SetDock(expandedProcessScroll,Controls.Dock.Bottom);panel.Children.Add(expandedProcessScroll);}expanded.Set(Data.SkipEmptyGraphs?history.Where(r=>Data.N(r,"ram_percent",double.NaN)>0&&Data.N(r,"count",1)>0).ToList():history);PaintLiveCpu();panel.Children.Add(expanded);
        // Clearing expandedPlot on close lets another chart expand and stops DrawHistory from
        // feeding the closed plot.
        screen.Content=panel;screen.PreviewKeyDown+=(_,k)=>{if(k.Key==Key.Escape)screen.Close();};screen.Closed+=(_,__)=>expandedPlot=null;screen.Show();};
    plot.Margin=new Thickness(0,8,0,6);card.Children.Add(plot);var components=HistoryProcesses(plot,series[0].ProcessKind);if(components!=null)card.Children.Add(components);
    var sourceRow=new DockPanel();sourceRow.Children.Add(reading);card.Children.Add(new Border{Child=sourceRow,BorderThickness=new Thickness(0,1,0,0),BorderBrush=Look.Brush(Aureolin.Line),Padding=new Thickness(0,9,0,0)});parent.Children.Add(Look.Box(card,18));
    // Registration is what makes DrawHistory push rows into this plot.
    metricPlots.Add(plot);return sourceRow;
}
/// <summary>
/// The toggle and the paging buttons change fields that are part of the layout key, so calling
/// DrawHistory rebuilds the CPU cards.
/// </summary>
void CpuCharts(Dictionary<string,object> cpu,string model,int cores){var toolbar=Row();var cores_button=Look.Filter(showCores?"Скрыть логические процессоры":"Логические процессоры",()=>{showCores=!showCores;DrawHistory();},showCores);
    // Paging appears only when there are more than 8 logical processors, shown 8 per page.
    cores_button.IsEnabled=cores>0;if(showCores&&cores>8){var previous=Look.Button("←",()=>{corePage--;DrawHistory();});previous.IsEnabled=corePage>0;previous.ToolTip="Предыдущие процессоры";
        var next=Look.Button("→",()=>{corePage++;DrawHistory();});next.IsEnabled=(corePage+1)*8<cores;next.ToolTip="Следующие процессоры";toolbar.Children.Add(previous);
        // For corePage 2 with 20 cores the range reads "17–20 из 20".
        var range=Look.Label((corePage*8+1)+"–"+Math.Min((corePage+1)*8,cores)+" из "+cores,13,Look.Paper,false);range.VerticalAlignment=VerticalAlignment.Center;range.Margin=new Thickness(0,0,8,6);toolbar.Children.Add(range);toolbar.Children.Add(next);}
    string modelTitle=model+"  ·  "+CpuSpecs(cpu);var sourceRow=AddChart(chartCards,modelTitle,"Загрузка процессора","%",Flat("cpu_percent","Все потоки",Look.Accent));
    // The toggle is inserted first and docked right in the load chart's source row. The toolbar is
    // added only when it holds paging controls.
    cores_button.Margin=new Thickness(10,0,0,0);DockPanel.SetDock(cores_button,Controls.Dock.Right);sourceRow.Children.Insert(0,cores_button);if(toolbar.Children.Count>0){toolbar.Margin=new Thickness(0,0,0,6);chartCards.Children.Add(toolbar);}
    // captured gives each series lambda its own core index. Without it, every lambda would read
    // the loop variable's final value.
    if(showCores){var grid=new UniformGrid{Columns=2};for(int core=corePage*8;core<Math.Min(cores,(corePage+1)*8);core++){int captured=core;AddChart(grid,model,"Логический процессор "+(captured+1),"%",new Series("Загрузка",Look.Accent,r=>CoreValue(r,captured),true));}chartCards.Children.Add(grid);}
    AddChart(chartCards,modelTitle+" · "+TemperatureLimit("cpu"),"Температура процессора","°C",Flat("cpu_temp_c","Процессор",Look.Gold));
    AddCpuChartSensorHint();
}
/// <summary>
/// No picker is shown for fewer than two devices. A click stores the id through choose and then
/// redraws.
/// </summary>
void ChooseDevices(Dictionary<string,string> devices,string selected,Action<string> choose){if(devices.Count<2)return;var row=Row();foreach(var item in devices){string id=item.Key;row.Children.Add(Look.Button(item.Value,()=>{choose(id);DrawHistory();},id==selected));}chartCards.Children.Add(row);}
/// <summary>
/// Archive mode adds a pseudo-device with an empty id to the passed dictionary for rows that have
/// only aggregate values.
/// </summary>
void GpuCharts(Dictionary<string,string> gpus,bool archive){if(archive)gpus[""]="Основная видеокарта · архив";
    if(gpus.Count==0){chartCards.Children.Add(Look.Box(Look.Label("Данные видеокарт пока недоступны.",14,Look.Muted,false),20));return;}
    // Falls back to the first device when the stored selection is no longer present.
    string id=selectedGpu!=null&&gpus.ContainsKey(selectedGpu)?selectedGpu:gpus.Keys.First();ChooseDevices(gpus,id,key=>selectedGpu=key);string name=gpus[id];
    // The empty id draws the flat aggregate series, and its temperature limit is reported as
    // unknown.
    if(id==""){AddChart(chartCards,name,"Загрузка","%",Flat("gpu_percent","GPU",Look.Accent));AddChart(chartCards,name+" · Температурный предел неизвестен","Температура","°C",Flat("gpu_temp_c","GPU",Look.Gold));return;}
    // The video memory size is added to the title only when mem_total is above zero.
    var gpu=Data.Rows(Map(hardware,"gpu"),"gpus").FirstOrDefault(g=>Data.L(g,"id","")==id);string memory=Data.N(gpu,"mem_total",double.NaN)>0?" · "+Capacity(Data.N(gpu,"mem_total",double.NaN)):"";
    AddChart(chartCards,name,"Загрузка GPU и видеопамяти"+memory,"%",Device("gpus",id,"util_gpu","GPU",Look.Accent),Device("gpus",id,"mem_percent","Видеопамять",Look.Blue));
    AddChart(chartCards,name+" · "+TemperatureLimit("gpu",id),"Температура GPU","°C",Device("gpus",id,"temp_c","GPU",Look.Gold));}
/// <summary>
/// A label joins model and id unless the model is just the id. The empty id stands for all disks,
/// and with no disks it is the only key, so the aggregate view is shown.
/// </summary>
void DiskCharts(Dictionary<string,string> disks){var labels=disks.ToDictionary(k=>k.Key,k=>k.Value==k.Key?k.Key:k.Value+" · "+k.Key);labels[""]="Все диски";
    string id=selectedDisk!=null&&labels.ContainsKey(selectedDisk)?selectedDisk:labels.Keys.First();ChooseDevices(labels,id,key=>selectedDisk=key);string name=labels[id];
    // The all-disks view uses the summed flat series plus overall storage use. Only single disks
    // get activity, temperature and latency charts.
    if(id==""){AddChart(chartCards,name,"Скорость","МиБ/с",Flat("disk_read_bps","Чтение",Look.Accent,MiB),Flat("disk_write_bps","Запись",Look.Blue,MiB));AddChart(chartCards,name,"Операции в секунду","IOPS",Flat("disk_read_iops","Чтение",Look.Accent),Flat("disk_write_iops","Запись",Look.Blue));AddChart(chartCards,name,"Занятое пространство","%",Flat("storage_percent","Занято",Look.Gold));return;}
    AddChart(chartCards,name,"Активное время","%",Device("disks",id,"busy_percent","Активность",Look.Accent));AddChart(chartCards,name,"Скорость","МиБ/с",Device("disks",id,"read_bps","Чтение",Look.Accent,MiB),Device("disks",id,"write_bps","Запись",Look.Blue,MiB));
    AddChart(chartCards,name,"Операции в секунду","IOPS",Device("disks",id,"read_iops","Чтение",Look.Accent),Device("disks",id,"write_iops","Запись",Look.Blue));AddChart(chartCards,name,"Температура диска","°C",Device("disks",id,"temp_c","Датчик",Look.Gold));
    AddChart(chartCards,name,"Средняя задержка завершённых операций","мс",Device("disks",id,"read_latency_ms","Чтение",Look.Accent),Device("disks",id,"write_latency_ms","Запись",Look.Blue));
}
/// <summary>
/// Lists one heading per component: processor, memory and its modules, graphics cards, disks,
/// partitions and network. A module's speed is shown only when speed_mhz is above zero.
/// </summary>
void Characteristics(){var card=Column();var cpu=Map(hardware,"cpu");Heading(card,Data.L(cpu,"model","Процессор"),CpuSpecs(cpu));var ram=Map(hardware,"ram");Heading(card,"Оперативная память",Capacity(Data.N(ram,"total",double.NaN)));foreach(Dictionary<string,object> module in Data.Rows(ram,"modules"))Heading(card,Data.L(module,"model","Модуль памяти"),Capacity(Data.N(module,"capacity",double.NaN))+(Data.N(module,"speed_mhz",double.NaN)>0?" · "+Data.L(module,"speed_mhz","")+" МГц":""));
    foreach(Dictionary<string,object> gpu in Data.Rows(Map(hardware,"gpu"),"gpus"))Heading(card,Data.L(gpu,"name","Видеокарта"),"Видеопамять  "+Capacity(Data.N(gpu,"mem_total",double.NaN)));
    foreach(KeyValuePair<string,object> i in Map(Map(hardware,"disks"),"io")??new Dictionary<string,object>())if(i.Value is Dictionary<string,object> io)Heading(card,Data.L(io,"model",i.Key),i.Key);
    foreach(Dictionary<string,object> partition in Data.Rows(Map(hardware,"disks"),"partitions"))Heading(card,Data.L(partition,"mountpoint","Раздел")+"   "+Data.L(partition,"fstype",""),"Свободно "+Capacity(Data.N(partition,"free",double.NaN))+" из "+Capacity(Data.N(partition,"total",double.NaN)));
    Heading(card,"Сетевые интерфейсы",NetworkTitle());
    chartCards.Children.Add(Look.Box(card,20));
}
void AddCpuSensorSettings(){var card=Column();
    Heading(card,"Температура процессора",null);
    cpuSensorLabel=Look.Label(cpuSensorStatus,13,Look.Muted,false);cpuSensorLabel.TextWrapping=TextWrapping.Wrap;card.Children.Add(cpuSensorLabel);
    // The button stays disabled while the sensors are starting, so a second start can't be
    // requested.
    cpuSensorButton=AsyncButton(CpuSensorButtonText(),ToggleCpuSensors,false);cpuSensorButton.IsEnabled=!cpuSensorStarting;cpuSensorButton.HorizontalAlignment=HorizontalAlignment.Left;card.Children.Add(cpuSensorButton);
    card.Children.Add(AsyncButton("Почему нет показаний?",ExplainCpuTemperature,false));
    page.Children.Add(Look.Box(card,20));
}
/// <summary>
/// Text priority: starting, then a connected reader pipe, then a need for elevation, else the plain
/// enable prompt.
/// </summary>
string CpuSensorButtonText(){return cpuSensorStarting?"Проверяем датчики…":cpuSensorPipe?.IsConnected==true?"Остановить считывание":cpuSensorNeedsElevation?"Разрешить чтение от имени администратора…":"Включить датчики температуры";}
/// <summary>
/// Skips reporting when not running, after finishing, or in the fixture edition. The key joins
/// state, driver and error code, and a repeat of the last reported key is not sent.
/// </summary>
void ReportCpuState(string state,int? errorCode=null,bool? driverInstalled=null){
    if(!running||finished||Edition.IsFixture)return;
    string driver=(driverInstalled??PawnDriverInstalled())?"installed":"missing";string key=state+"/"+driver+"/"+errorCode;if(cpuReportedState==key)return;cpuReportedState=key;
    // The library version is read once from the bundled sensor library and cut at '+'. It falls
    // back to empty on I/O or access errors, and the empty value is cached too.
    if(cpuLibraryVersion==null){string file=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"cpu-sensors","LibreHardwareMonitorLib.dll");try{cpuLibraryVersion=FileVersionInfo.GetVersionInfo(file).ProductVersion?.Split('+')[0]??"";}catch(Exception error)when(error is IOException or UnauthorizedAccessException){cpuLibraryVersion="";}}
    // Each delivery waits for the one before it, so reports reach the agent in call order.
    cpuStateDelivery=DeliverCpuState(cpuStateDelivery,key,new{status=state,driver_status=driver,error_code=errorCode,provider_version=cpuLibraryVersion});
}
/// <summary>
/// Sends only if this key is still the latest report, so superseded states are dropped. On failure
/// the stored key is cleared, so the next report of the same state is sent again.
/// </summary>
async Task DeliverCpuState(Task previous,string key,object packet)
{try{await previous;if(!finished&&cpuReportedState==key)await agent.Request("cpu-reader-status",packet,false,stop.Token);}catch(Exception){if(cpuReportedState==key)cpuReportedState=null;}}
/// <summary>
/// Asks the agent for a live frame only while running. The message falls back to the current sensor
/// status or to an agent error, and nothing is shown if the window finished during the wait.
/// </summary>
async Task ExplainCpuTemperature(){Dictionary<string,object> frame=null;string fallbackMessage="Агент мониторинга сейчас недоступен.";if(running){try{frame=await agent.Request("cpu-live",null,false,stop.Token);fallbackMessage=cpuSensorStatus;}catch(Exception error)when(error is HttpRequestException or IOException or OperationCanceledException or InvalidOperationException){fallbackMessage="Локальный агент не ответил на запрос о температуре.";}}if(finished)return;
    Dictionary<string,object> diagnostics=Map(frame,"cpu_temperature_diagnostics");
    string processor=Data.L(diagnostics,"model",Data.L(Map(hardware,"cpu"),"model","неизвестна"));
    string driver=PawnDriverInstalled()?"зарегистрирован":"не зарегистрирован";
    var report=new List<string>{Data.L(diagnostics,"message",fallbackMessage),"Процессор: "+processor,"Драйвер PawnIO: "+driver};
    // Optional diagnostic fields appear only when they are non-empty.
    foreach(var field in new[]{("source","Источник"),("sensor","Датчик"),("provider_version","Версия библиотеки"),("error_code","Код ошибки")})if(Data.L(diagnostics,field.Item1,"").Length>0)report.Add(field.Item2+": "+Data.L(diagnostics,field.Item1,""));
    // A missing age is NaN and fails the test, so it is omitted. An age of 2500 ms reads as 2 s.
    double lastReading=Data.N(diagnostics,"age_ms",double.NaN);if(lastReading>=0)report.Add("Последний замер: "+Math.Floor(lastReading/1000).ToString("0")+" с назад");
    // When the status is not "ok", the current sensor status is appended unless the report already
    // has it.
    if(Data.L(diagnostics,"status","")!="ok"&&!report.Contains(cpuSensorStatus))report.Add(cpuSensorStatus);
    string summary=string.Join(Environment.NewLine,report);
    var content=Column();content.Margin=new Thickness(20);var description=Look.Label(summary,14,Look.Paper,false);description.TextWrapping=TextWrapping.Wrap;content.Children.Add(description);
    var dialog=new Window{Owner=this,Title="Почему нет показаний?",Width=465,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize,Background=Look.Brush(Look.Base),Content=content};
    // If the clipboard is busy, the failure is shown inside the dialog instead of being thrown.
    // The dialog is modal.
    var buttons=Row();var copy=Look.Button("Скопировать диагностику",()=>{try{Clipboard.SetText(summary);}catch(ExternalException){description.Text=summary+"\nБуфер обмена занят. Повторите копирование.";}});buttons.Children.Add(copy);buttons.Children.Add(Look.Button("Закрыть",()=>dialog.Close()));content.Children.Add(buttons);dialog.ShowDialog();
}
/// <summary>
/// Builds the overview: period chips from ranges, group chips 0–5, the period caption and an empty
/// chartCards. A new period empties the history and makes it due at once; chartLayout is reset so
/// DrawHistory fills the new cards.
/// </summary>
void Overview(){var chips=Column();page.Children.Add(chips);var caption=Row();Action draw=null;
    draw=()=>{chips.Children.Clear();var periods=Row();foreach(var item in ranges){string key=item.Key;periods.Children.Add(Look.Filter(item.Value,()=>{if(range==key)return;range=key;history.Clear();nextHistory=DateTime.MinValue;draw();DrawHistory();},range==key));}chips.Children.Add(periods);
        var groups=Row();for(int i=0;i<groupNames.Length;i++){int id=i;groups.Children.Add(Look.Filter(groupNames[i],()=>{group=id;draw();DrawHistory();},group==id));}chips.Children.Add(groups);};draw();
    graphPeriod=Look.Label("",12,Look.Muted,false);graphPeriod.FontFamily=Aureolin.Mono;caption.Children.Add(graphPeriod);caption.Margin=new Thickness(0,4,0,10);page.Children.Add(caption);chartCards=Column();chartLayout=null;page.Children.Add(chartCards);DrawHistory();}
/// <summary>
/// A top-level history value such as cpu_percent, times scale; missing values read as NaN.
/// </summary>
Series Flat(string key,string name,string color,double scale=1){return new Series(name,color,r=>Series.Value(r,scale,key),false){ProcessKind=processKinds.TryGetValue(key,out string kind)?kind:null,LiveCpuKey=key=="cpu_temp_c"?key:null};}
/// <summary>
/// A per-device value from details[category][id][key], times scale.
/// </summary>
Series Device(string category,string id,string key,string name,string color,double scale=1){return new Series(name,color,r=>Series.Value(r,scale,"details",category,id,key),true){ProcessKind=processKinds.TryGetValue(key,out string kind)?kind:null};}
/// <summary>
/// A paging rate from details.paging, the object that also names the paging source.
/// </summary>
Series Paging(string key,string name,string color){return new Series(name,color,r=>Series.Value(r,1,"details","paging",key),true);}
/// <summary>
/// The load of one logical processor from details.cpu, NaN when the row has no value for it.
/// </summary>
static double CoreValue(Dictionary<string,object> row,int core){return Series.Item(ArrayOf(Map(row,"details"),"cpu"),core);}
/// <summary>
/// Binary units as in the rest of the app: 17179869184 gives "16 ГиБ"; a missing size gives "—".
/// </summary>
static string Capacity(double bytes){if(!(bytes>=0)||double.IsInfinity(bytes))return "—";string[] units={"Б","КиБ","МиБ","ГиБ","ТиБ"};int unit=0;while(bytes>=1024&&unit<units.Length-1){bytes/=1024;unit++;}return bytes.ToString(unit==0?"0":"0.#")+" "+units[unit];}
static string CpuSpecs(Dictionary<string,object> cpu){double threads=Data.N(cpu,"cores_logical");return threads>0?"логических процессоров: "+threads.ToString("0"):"число процессоров неизвестно";}
/// <summary>
/// Module models with their count and the highest module speed, e.g. "KF3200C16 ×2 · 3200 МГц".
/// </summary>
static string MemoryModel(Dictionary<string,object> ram){var modules=Data.Rows(ram,"modules");string models=string.Join(", ",modules.GroupBy(m=>Data.L(m,"model","Модуль памяти")).Select(g=>g.Count()>1?g.Key+" ×"+g.Count():g.Key));double speed=modules.Select(m=>Data.N(m,"speed_mhz",0)).DefaultIfEmpty(0).Max();
    return models.Length==0?"Оперативная память":models+(speed>0?" · "+speed.ToString("0")+" МГц":"");}
/// <summary>
/// The names of the network interfaces that are up, loopback and tunnels left out.
/// </summary>
static string NetworkTitle(){try{string names=string.Join(", ",NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up&&n.NetworkInterfaceType!=NetworkInterfaceType.Loopback&&n.NetworkInterfaceType!=NetworkInterfaceType.Tunnel).Select(n=>n.Name));return names.Length>0?names:"Нет активных сетевых интерфейсов";}catch(NetworkInformationException){return "Сетевые интерфейсы недоступны";}}
/// <summary>
/// The lowest critical_c above 1 °C among hardware.thermal.sensors of the component, as the overlay's
/// test preview picks it: for the processor its package, core and die sensors, for a graphics card
/// the sensors of that id.
/// </summary>
string TemperatureLimit(string component,string id=null){double limit=Data.Rows(Map(hardware,"thermal"),"sensors").Where(r=>Data.L(r,"component","")==component&&(id!=null?Data.L(r,"id","")==id:component!="cpu"||new[]{"package","core","die"}.Contains(Data.L(r,"sensor","")))).Select(r=>Data.N(r,"critical_c",double.NaN)).Where(v=>v>1&&!double.IsInfinity(v)).DefaultIfEmpty(double.NaN).Min();
    return double.IsNaN(limit)?"Температурный предел неизвестен":"Температурный предел "+limit.ToString("0.#")+" °C";}
/// <summary>
/// Adds under the temperature chart the reader state and, outside the fixture edition, the button
/// that starts or stops the reader.
/// </summary>
void AddCpuChartSensorHint(){var row=Row();cpuChartHint=Look.Label("",13,Look.Muted,false);cpuChartHint.TextWrapping=TextWrapping.Wrap;cpuChartHint.VerticalAlignment=VerticalAlignment.Center;cpuChartHint.Margin=new Thickness(0,0,12,6);row.Children.Add(cpuChartHint);
    cpuChartButton=Edition.IsFixture?null:AsyncButton(CpuSensorButtonText(),ToggleCpuSensors,false);if(cpuChartButton!=null)row.Children.Add(cpuChartButton);chartCards.Children.Add(row);UpdateCpuChartSensorHint();}
/// <summary>
/// The hint shows only while no history row holds a CPU temperature, so the local reader is the
/// only source; it repeats the sensor status and the button caption.
/// </summary>
void UpdateCpuChartSensorHint(){if(cpuChartHint==null)return;((FrameworkElement)cpuChartHint.Parent).Visibility=history.Any(r=>!double.IsNaN(Data.N(r,"cpu_temp_c",double.NaN)))?Visibility.Collapsed:Visibility.Visible;cpuChartHint.Text=cpuSensorStatus;
    if(cpuChartButton!=null){cpuChartButton.Content=CpuSensorButtonText();cpuChartButton.IsEnabled=!cpuSensorStarting;}}
/// <summary>
/// Shows cpuSensorStatus and the button caption in Settings and under the temperature chart.
/// </summary>
void ShowCpuSensorState(){if(cpuSensorLabel!=null)cpuSensorLabel.Text=cpuSensorStatus;if(cpuSensorButton!=null){cpuSensorButton.Content=CpuSensorButtonText();cpuSensorButton.IsEnabled=!cpuSensorStarting;}UpdateCpuChartSensorHint();}
/// <summary>
/// The PawnIO driver counts as installed when its service is registered.
/// </summary>
static bool PawnDriverInstalled(){try{using(var service=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO"))return service!=null;}catch(Exception error)when(error is System.Security.SecurityException or UnauthorizedAccessException or IOException){return false;}}
/// <summary>
/// Stops a connected reader; otherwise starts it elevated and takes the first sample at once. A
/// failure is shown as the sensor status and reported to the agent.
/// </summary>
async Task ToggleCpuSensors(){
    if(cpuSensorPipe?.IsConnected==true){CloseCpuSensors();cpuSensorStatus="Считывание температуры CPU остановлено.";ReportCpuState("stopped");ShowCpuSensorState();return;}
    if(cpuSensorStarting)return;cpuSensorStarting=true;cpuSensorStatus="Проверяем датчики температуры CPU…";ShowCpuSensorState();
    try{await OpenCpuSensors();}
    // A refused elevation prompt (1223) leaves the button asking for administrator rights.
    catch(Exception error)when(error is IOException or Win32Exception or UnauthorizedAccessException or InvalidOperationException){CloseCpuSensors();if(error is Win32Exception refused&&refused.NativeErrorCode==1223){cpuSensorNeedsElevation=true;CpuSensorProblem(new CpuSensorFailure("elevation_declined","Windows не разрешила чтение датчиков от имени администратора.",1223));}
        else CpuSensorProblem(error as CpuSensorFailure??new CpuSensorFailure("helper_failed","Модуль датчиков не запустился. "+error.Message,(error as Win32Exception)?.NativeErrorCode));}
    finally{cpuSensorStarting=false;ShowCpuSensorState();}
    if(cpuSensorPipe!=null)await RefreshLiveCpu();
}
void CpuSensorProblem(CpuSensorFailure failure){cpuSensorStatus=failure.Message;ReportCpuState(failure.State,failure.Code);}
/// <summary>
/// Creates the pipe VMMonitor.CpuThermal.{nonce} and starts cpu-sensors\VMMonitorCpuThermal.exe
/// with runas, --session and --owner (this process and user, which the helper checks against the
/// pipe server). cpuSensorPipe is set before the start, so the caller's cleanup disposes it.
/// </summary>
async Task OpenCpuSensors(){
    string helper=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"cpu-sensors","VMMonitorCpuThermal.exe");if(!File.Exists(helper))throw new CpuSensorFailure("helper_missing","Не найден модуль датчиков cpu-sensors\\VMMonitorCpuThermal.exe.");
    var nonce=Guid.NewGuid().ToString("N");SecurityIdentifier user;using(var identity=WindowsIdentity.GetCurrent())user=identity.User;
    // Like the folder-audit pipe: inheritance off, network logons denied, the user in full control.
    // The elevated helper may run under another administrator's account, so administrators get the
    // access the helper asks for (ReadWrite and Synchronize).
    var security=new PipeSecurity();security.SetAccessRuleProtection(true,false);security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Deny));
    security.AddAccessRule(new PipeAccessRule(user,PipeAccessRights.FullControl,System.Security.AccessControl.AccessControlType.Allow));security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid,null),PipeAccessRights.ReadWrite|PipeAccessRights.Synchronize,System.Security.AccessControl.AccessControlType.Allow));
    var pipe=cpuSensorPipe=new NamedPipeServerStream("VMMonitor.CpuThermal."+nonce,PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,security);
    int owner;using(var self=Process.GetCurrentProcess())owner=self.Id;
    var start=new ProcessStartInfo(helper,"--session "+nonce+" --owner "+owner+" "+user.Value){UseShellExecute=true,Verb="runas",WindowStyle=ProcessWindowStyle.Hidden,WorkingDirectory=Path.GetDirectoryName(helper)};
    // The helper waits 15 s for the pipe, and so does the dashboard for the helper.
    using(await Task.Run(()=>Process.Start(start))){var connection=pipe.WaitForConnectionAsync();if(await Task.WhenAny(connection,Task.Delay(15000))!=connection)throw new CpuSensorFailure("helper_failed","Модуль датчиков не подключился.");await connection;}
    var encoding=new UTF8Encoding(false);cpuSensorReader=new StreamReader(pipe,encoding,false,4096,true);cpuSensorWriter=new StreamWriter(pipe,encoding,4096,true){AutoFlush=true};
}
/// <summary>
/// Disposing the pipe ends the helper: it stops at the end of its input. Unless the dashboard is
/// finishing, the charts are rebuilt and an open full-screen copy gets the missing reading, so no
/// plot keeps showing the last live reading.
/// </summary>
void CloseCpuSensors(){cpuSensorPipe?.Dispose();cpuSensorPipe=null;cpuSensorReader=null;cpuSensorWriter=null;if(cpuLive!=null&&!finished){if(expandedPlot?.LiveCpuKey!=null)expandedPlot.SetLiveReading(double.NaN,cpuLiveAt);cpuLive=null;chartLayout=null;DrawHistory();}}
/// <summary>
/// Sends "sample" to a connected reader and applies the one JSON line it answers, waiting up to
/// 10 s. A broken or silent pipe closes the reader.
/// </summary>
async Task RefreshLiveCpu(){
    if(cpuSampling||cpuSensorStarting||finished||cpuSensorPipe?.IsConnected!=true)return;cpuSampling=true;var pipe=cpuSensorPipe;
    try{await cpuSensorWriter.WriteLineAsync("sample");var pending=cpuSensorReader.ReadLineAsync();if(await Task.WhenAny(pending,Task.Delay(10000))!=pending)throw new IOException("Модуль датчиков не ответил.");
        string line=await pending;if(line==null)throw new IOException("Модуль датчиков остановлен.");var reply=Data.Parse(line);if(pipe==cpuSensorPipe&&!finished)ApplyCpuSample(reply);}
    catch(Exception error)when(error is IOException or ObjectDisposedException or ArgumentException or InvalidOperationException){if(pipe!=cpuSensorPipe||finished)return;
        // A failure record that the helper sent just before it quit stays as the status.
        bool failed=cpuLive!=null&&double.IsNaN(Data.N(cpuLive,"cpu_temp_c",double.NaN));CloseCpuSensors();if(!failed)CpuSensorProblem(new CpuSensorFailure("stopped","Считывание температуры CPU прервано. "+error.Message));ShowCpuSensorState();}
    finally{cpuSampling=false;}
}
/// <summary>
/// The live temperature is the hottest CPU sensor in the reply. sampled_ticks are Stopwatch ticks of
/// the helper's read, so the sample time is now minus their age. The reply's status and error code
/// become the sensor status and are reported to the agent.
/// </summary>
void ApplyCpuSample(Dictionary<string,object> reply){string state=Data.L(reply,"status","read_failed");int? code=Data.L(reply,"error_code","").Length>0?(int?)(int)Data.N(reply,"error_code"):null;
    double hottest=Data.Rows(reply,"hardware").SelectMany(h=>Data.Rows(h,"sensors")).Select(s=>Data.N(s,"value_c",double.NaN)).Where(v=>!double.IsNaN(v)).DefaultIfEmpty(double.NaN).Max();
    double ticks=Data.N(reply,"sampled_ticks",double.NaN);cpuLiveAt=double.IsNaN(ticks)?DateTime.UtcNow:DateTime.UtcNow.AddSeconds(-Math.Max(0,(Stopwatch.GetTimestamp()-ticks)/Stopwatch.Frequency));
    cpuLive=new Dictionary<string,object>{{"cpu_temp_c",state=="ok"?hottest:double.NaN}};
    if(state=="ok"){cpuSensorNeedsElevation=false;cpuSensorStatus="Датчики температуры CPU работают · "+hottest.ToString("0.#")+" °C.";ReportCpuState(state,code);}
    else CpuSensorProblem(new CpuSensorFailure(state,state=="no_sensor"?"Библиотека датчиков не нашла температуру процессора.":"Не удалось прочитать датчики процессора.",code));
    ShowCpuSensorState();PaintLiveCpu();}
/// <summary>
/// Hands the reader's value to every plot whose first series has a LiveCpuKey. A reading older than
/// 10 s counts as missing; while it is fresh, cpuLiveDeadline fires when it goes stale, so the
/// plots then say that no current value exists.
/// </summary>
void PaintLiveCpu(){cpuLiveDeadline.Stop();if(cpuLive==null)return;TimeSpan left=cpuLiveAt.AddSeconds(10)-DateTime.UtcNow;bool fresh=left>TimeSpan.Zero;
    foreach(Plot plot in expandedPlot==null?metricPlots:metricPlots.Concat(new[]{expandedPlot}))if(plot.LiveCpuKey!=null)plot.SetLiveReading(fresh?Data.N(cpuLive,plot.LiveCpuKey,double.NaN):double.NaN,cpuLiveAt);
    if(fresh&&!finished){cpuLiveDeadline.Interval=left;cpuLiveDeadline.Start();}}
/// <summary>
/// Reads the agent's cpu_temperature_diagnostics from a status or overlay message while no reader
/// runs: when the agent has no temperature, the button asks for administrator rights and the
/// status shows the agent's message.
/// </summary>
void CheckCpuReaderNeeded(Dictionary<string,object> frame){var diagnostics=Map(frame,"cpu_temperature_diagnostics");if(diagnostics==null||cpuSensorStarting||cpuSensorPipe?.IsConnected==true)return;bool needed=Data.L(diagnostics,"status","")!="ok";if(needed==cpuSensorNeedsElevation)return;
    cpuSensorNeedsElevation=needed;if(needed)cpuSensorStatus=Data.L(diagnostics,"message","Агент не получает температуру процессора. Можно включить считывание от имени администратора.");ShowCpuSensorState();}
}
}
