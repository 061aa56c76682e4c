/*
 * Windows Desktop Sharing for one media attempt of a remote-help session, reached late-bound (by
 * CLSID, dynamic and an AxHost for the viewer control) because no interop assembly ships here.
 * The owner's side, Share, opens an RDPSession with one invitation, writes the invitation and its
 * password to the pinned session stream and lets PeerRdpTransport bridge the sharing listener to
 * that stream; only the attendee that arrives over this bridge gets interactive control. The
 * helper's side reads that preamble with ReadIdentity, points the invitation at a loopback port
 * that PeerRdpTransport bridges to the stream, and connects the RDPViewer control hosted in a
 * WindowsFormsHost. Connected and Ended are each raised once; Dispose closes everything and lifts
 * keys the helper left held on the owner's PC.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml;
namespace VMMonitor
{
    /// <summary>_IRDPSessionEvents, the event interface of RDPSession and RDPViewer, with the
    /// events handled here.</summary>
    [ComVisible(true),Guid("98A97042-6698-40E9-8EFD-B3200990004B"),InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPeerDesktopEvents
    {
        [DispId(301)]void OnAttendeeConnected(object attendee);
        [DispId(302)]void OnAttendeeDisconnected(object info);
        [DispId(304)]void OnError(object error);
        [DispId(305)]void OnConnectionEstablished();
        [DispId(306)]void OnConnectionTerminated(int reason,int extended);
        [DispId(307)]void OnConnectionAuthenticated();
        [DispId(308)]void OnConnectionFailed();
        [DispId(309)]void OnControlLevelChangeRequest(object attendee,int level);
    }
    /// <summary>One Windows Desktop Sharing link, as the sharing owner or as the viewing helper.</summary>
    sealed class PeerWindowsDesktop:IDisposable
    {
        /// <summary>
        /// IRDPViewerInputSink (Windows 8.1 and later), which the viewer object answers; the three
        /// mouse methods only keep the order of the table.
        /// </summary>
        [ComImport,Guid("BB590853-A6C5-4A7B-8DD4-76B69EEA12D5"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        interface IInputSink
        {
            void SendMouseButtonEvent(int button,[MarshalAs(UnmanagedType.VariantBool)]bool down,uint x,uint y);
            void SendMouseMoveEvent(uint x,uint y);
            void SendMouseWheelEvent(ushort rotation);
            void SendKeyboardEvent(int codeType,ushort key,[MarshalAs(UnmanagedType.VariantBool)]bool up,
                [MarshalAs(UnmanagedType.VariantBool)]bool repeat,[MarshalAs(UnmanagedType.VariantBool)]bool extended);
        }
        /// <summary>The RDPViewer ActiveX control; its object exists once the host is laid out.</summary>
        sealed class ViewerControl:AxHost
        {
            internal ViewerControl():base("32BE5ED2-5C86-480F-A914-0FF8885A1B3F"){}
            internal object Ocx{get{return GetOcx();}}
        }
        /// <summary>The owner's invitation as the helper received it.</summary>
        internal sealed class Grant
        {
            internal readonly XmlDocument Invitation;internal readonly string Password;
            internal Grant(XmlDocument invitation,string password){Invitation=invitation;Password=password;}
        }
        static readonly Guid SessionClass=new Guid("9B78F0E6-3E05-4A5B-B2E8-E743A8956B65");
        static readonly Encoding Strict=new UTF8Encoding(false,true);
        /// <summary>CTRL_LEVEL_VIEW and CTRL_LEVEL_INTERACTIVE.</summary>
        const int ViewLevel=2,Interactive=3;
        internal event Action<string> Ended;
        internal event Action Connected;
        readonly Events events;
        dynamic session,viewer;AxHost.ConnectionPointCookie cookie;ViewerControl control;
        PeerRdpTransport transport;PeerSessionInput input;Func<bool> foreground;string peer;
        /// <summary>
        /// Id of the attendee that came over the bridge, -1 until then; live and ended turn 1 once
        /// when Connected and Ended have been raised (Dispose sets ended too).
        /// </summary>
        int acceptedId=-1,live,ended,requested;
        /// <summary>Cheap: the COM objects are created by Share or AttachViewer.</summary>
        internal PeerWindowsDesktop(){events=new Events(this);}

        /// <summary>
        /// Opens the session and its one-attendee invitation, sends the invitation and password as
        /// the preamble ReadIdentity reads, then bridges the listener it names to the stream.
        /// </summary>
        internal void Share(Stream stream,string peer)
        {
            this.peer=peer;input=new PeerSessionInput();
            session=Activator.CreateInstance(Type.GetTypeFromCLSID(SessionClass,true));
            cookie=new AxHost.ConnectionPointCookie((object)session,events,typeof(IPeerDesktopEvents));
            session.Open();
            var password=Guid.NewGuid().ToString("N");
            string invitation=session.Invitations.CreateInvitation(Guid.NewGuid().ToString("N"),"VMMonitor",password,1).ConnectionString;
            Field(stream,invitation);Field(stream,password);stream.Flush();
            transport=new PeerRdpTransport(stream,hr=>End(Reason(hr)));
            transport.AttachLocalSharingInvitation(Invitation(invitation));
        }
        /// <summary>
        /// Reads the owner's preamble: two UTF-8 fields, each after a two-byte big-endian length,
        /// the invitation (at most 8 KiB of XML with a /E/C/T/L entry) and the password (at most
        /// 1 KiB). Bad data throws InvalidDataException, a closed stream IOException.
        /// </summary>
        internal static Grant ReadIdentity(Stream stream)
        {
            var invitation=Invitation(ReadField(stream,8192));
            return new Grant(invitation,ReadField(stream,1024));
        }
        static void Field(Stream stream,string text)
        {
            var bytes=Strict.GetBytes(text);
            stream.Write(new[]{(byte)(bytes.Length>>8),(byte)bytes.Length},0,2);stream.Write(bytes,0,bytes.Length);
        }
        static string ReadField(Stream stream,int limit)
        {
            var header=ReadExactly(stream,2);var length=header[0]<<8|header[1];
            if(length==0||length>limit)throw new InvalidDataException("Приглашение Windows имеет недопустимую длину.");
            try{return Strict.GetString(ReadExactly(stream,length));}
            catch(ArgumentException error){throw new InvalidDataException("Приглашение Windows повреждено.",error);}
        }
        static byte[] ReadExactly(Stream stream,int count)
        {
            var buffer=new byte[count];
            for(int done=0,read;done<count;done+=read)
                if((read=stream.Read(buffer,done,count-done))==0)throw new IOException("Соединение закрылось до приглашения Windows.");
            return buffer;
        }
        /// <summary>Parses an invitation without DTDs or outside references; it must name a listener.</summary>
        static XmlDocument Invitation(string text)
        {
            var document=new XmlDocument{XmlResolver=null};
            try{using(var reader=XmlReader.Create(new StringReader(text),new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);}
            catch(XmlException error){throw new InvalidDataException("Приглашение Windows повреждено.",error);}
            if(document.SelectNodes("/E/C/T/L").Count==0)throw new InvalidDataException("В приглашении Windows нет адреса подключения.");
            return document;
        }
        /// <summary>The host the window adds to its layout before it calls Connect.</summary>
        internal WindowsFormsHost AttachViewer(){control=new ViewerControl();return new WindowsFormsHost{Child=control};}
        /// <summary>
        /// Points every listener of the grant at a loopback port bridged to the stream and connects
        /// the viewer there; foreground tells whether the helper's window is in front.
        /// </summary>
        internal void Connect(Stream stream,string name,Grant grant,Func<bool> foreground)
        {
            this.foreground=foreground;viewer=control?.Ocx;
            if(viewer==null)throw new IOException("Windows не создала окно удалённого экрана.");
            transport=new PeerRdpTransport(stream,hr=>End(Reason(hr)));
            var port=transport.OpenForNativeViewer().ToString(CultureInfo.InvariantCulture);
            foreach(XmlElement local in grant.Invitation.SelectNodes("/E/C/T/L")){local.SetAttribute("N","127.0.0.1");local.SetAttribute("P",port);}
            cookie=new AxHost.ConnectionPointCookie((object)viewer,events,typeof(IPeerDesktopEvents));
            viewer.SmartSizing=true;
            viewer.Connect(grant.Invitation.OuterXml,name.Length>255?name.Substring(0,255):name,grant.Password);
        }
        /// <summary>Sends one Windows-key event (left or right, down or up) to the remote desktop.</summary>
        internal void SendLogo(bool right,bool up){Key(right?0x5C:0x5B,up,true);}
        /// <summary>
        /// Lifts Shift, Ctrl, Alt and Windows on the remote side (scan codes, right Ctrl, right Alt
        /// and the Windows keys extended); nothing is sent before the viewer is connected.
        /// </summary>
        internal void ReleaseViewerModifiers()
        {
            if(viewer==null||Volatile.Read(ref live)==0)return;
            foreach(var key in new[]{0x2A,0x36,0x1D,0x11D,0x38,0x138,0x15B,0x15C})Key(key&0xFF,true,key>0xFF);
        }
        void Key(int scan,bool up,bool extended)
        {
            var sink=viewer as IInputSink;
            if(sink==null)throw new COMException("Удалённый экран пока не принимает клавиши.",unchecked((int)0x80004002));
            sink.SendKeyboardEvent(0,(ushort)scan,up,false,extended);
        }
        static string Reason(int hr)
        {
            return hr==PeerRdpTransport.ConnectionInvalid?"Связь с другим компьютером закрылась.":"Связь удалённого экрана прервалась (0x"+hr.ToString("X8")+").";
        }
        void Live(){if(Volatile.Read(ref ended)==0&&Interlocked.Exchange(ref live,1)==0)Connected?.Invoke();}
        void End(string message){if(Interlocked.Exchange(ref ended,1)==0)Ended?.Invoke(message);}
        /// <summary>
        /// Grants interactive control to the first attendee whose TCP peer is the transport's own
        /// connection to the listener; any other attendee is disconnected.
        /// </summary>
        void Attendee(dynamic attendee)
        {
            try
            {
                dynamic info=attendee.ConnectivityInfo;IPAddress address;
                if(acceptedId<0&&transport!=null&&IPAddress.TryParse((string)info.PeerIP,out address)&&transport.IsLocalConnector(address,(int)info.PeerPort))
                {acceptedId=(int)attendee.Id;attendee.ControlLevel=Interactive;Live();}
                else attendee.TerminateConnection();
            }catch(COMException){End("Windows не приняла подключение помощника.");}
        }
        void Left(dynamic info)
        {
            try{if((int)info.Attendee.Id==acceptedId)End((string.IsNullOrEmpty(peer)?"Помощник":peer)+" отключился.");}
            catch(COMException){End("Помощник отключился.");}
        }
        /// <summary>The accepted attendee may switch between viewing and control.</summary>
        void Level(dynamic attendee,int level)
        {
            try{if((int)attendee.Id==acceptedId&&(level==ViewLevel||level==Interactive))attendee.ControlLevel=level;}catch(COMException){}
        }
        /// <summary>The viewer has connected: control is asked for once and the viewer takes focus.</summary>
        void Viewing()
        {
            if(viewer==null)return;
            if(Interlocked.Exchange(ref requested,1)==0)try{viewer.RequestControl(Interactive);}catch(COMException){}
            Live();
            if(foreground!=null&&foreground())control?.Focus();
        }
        public void Dispose()
        {
            Interlocked.Exchange(ref ended,1);
            transport?.Dispose();transport=null;
            try
            {
                if(session!=null)try{session.Close();}catch(COMException){}
                if(viewer!=null)try{viewer.Disconnect();}catch(COMException){}
                cookie?.Disconnect();
            }
            finally
            {
                if(session!=null)Marshal.FinalReleaseComObject((object)session);
                session=viewer=null;cookie=null;
                control?.Dispose();control=null;
                input?.Release();input=null;
            }
        }
        /// <summary>Event sink handed to the connection point of the session or the viewer.</summary>
        sealed class Events:IPeerDesktopEvents
        {
            readonly PeerWindowsDesktop owner;
            internal Events(PeerWindowsDesktop owner){this.owner=owner;}
            public void OnAttendeeConnected(object attendee){owner.Attendee(attendee);}
            public void OnAttendeeDisconnected(object info){owner.Left(info);}
            public void OnError(object error){owner.End("Windows прервала показ экрана (0x"+(error is int code?code:0).ToString("X8")+").");}
            public void OnConnectionEstablished(){owner.Viewing();}
            public void OnConnectionTerminated(int reason,int extended){owner.End("Удалённый экран закрыт (код "+reason+").");}
            public void OnConnectionAuthenticated(){owner.Viewing();}
            public void OnConnectionFailed(){owner.End("Windows не смогла открыть удалённый экран.");}
            public void OnControlLevelChangeRequest(object attendee,int level){owner.Level(attendee,level);}
        }
    }
}
