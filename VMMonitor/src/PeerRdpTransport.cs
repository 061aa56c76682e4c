/*
 * Relays bytes between the authenticated session stream and one local TCP connection. That
 * connection is either made to the sharing listener named in an invitation or accepted from a
 * native viewer on a loopback port. Both routes end in StartStream, which records the client and
 * starts Run to copy data in both directions until either side stops. Finish runs once, guarded by
 * ended: it stops the listener, closes the connection under gate and reports a nonzero HRESULT
 * through failed. Dispose finishes with reason zero, which closes everything without reporting a
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Net = System.Net;
namespace VMMonitor
{
    /// <summary>Native leg of one support session.
    /// Connects the local sharing listener, or a loopback native viewer, to the session stream.</summary>
    sealed class PeerRdpTransport:IDisposable
    {
        /// <summary>
        /// gate orders setting connected against Finish, so a client set after Finish is closed
        /// rather than left open; ended changes from 0 to 1 once.
        /// </summary>
        readonly Stream session;readonly Action<int> failed;readonly object gate=new object();
        TcpListener listener;TcpClient connected;int ended;
        // Local end of the connection made to the sharing listener.
        volatile IPEndPoint localConnector;
        internal bool IsLocalConnector(IPAddress address,int port)
        {
            var expected=localConnector;
            if(address.IsIPv4MappedToIPv6)address=address.MapToIPv4();
            return expected!=null&&expected.Address.Equals(address)&&expected.Port==port;
        }
        internal PeerRdpTransport(Stream stream,Action<int> failed)
        {session=stream;this.failed=failed;}
        /// <summary>Connects in the background to a listener named in a local sharing invitation.</summary>
        internal void AttachLocalSharingInvitation(XmlDocument localInvitation)
        {Task.Run(()=>AttachLocal(localInvitation));}
        /// <summary>
        /// Any failure of the attach, including finding no usable listener, ends the session with
        /// the exception's HRESULT.
        /// </summary>
        async Task AttachLocal(XmlDocument localInvitation)
        {
            try{await ConnectToLocalSharing(localInvitation).ConfigureAwait(false);}
            catch(Exception failure){Finish(Marshal.GetHRForException(failure));}
        }
        async Task ConnectToLocalSharing(XmlDocument localInvitation)
        {
            // Only addresses of this computer's own interfaces, plus loopback, are allowed as
            // invitation targets.
            var addresses=new HashSet<IPAddress>(NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(device=>device.GetIPProperties().UnicastAddresses.Cast<UnicastIPAddressInformation>())
                .Select(item=>item.Address));
            addresses.Add(IPAddress.Loopback);
            var listeners=IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
            var candidates=new List<IPEndPoint>();
            // Each L element under /E/C/T gives an address in N and a port in P; entries with a
            // port outside 1024–65535, a non-IPv4 address or an address not on this machine are
            // skipped.
            foreach(XmlElement local in localInvitation.SelectNodes("/E/C/T/L"))
            {
                int port;IPAddress address;
                if(!int.TryParse(local.GetAttribute("P"),out port)||port<1024||port>65535||!IPAddress.TryParse(local.GetAttribute("N"),out address)||
                   address.AddressFamily!=AddressFamily.InterNetwork||!addresses.Contains(address))continue;
                // Each valid entry yields a loopback candidate first and then its own address,
                // each kept only if an active TCP listener on that port is bound to that address
                // or to any address; duplicates are dropped.
                foreach(var bindAddress in new[]{IPAddress.Loopback,address})
                {
                    var candidate=new IPEndPoint(bindAddress,port);
                    if(candidates.Contains(candidate))continue;
                    if(!listeners.Any(item=>item.Port==port&&(item.Address.Equals(IPAddress.Any)||item.Address.Equals(bindAddress))))continue;
                    candidates.Add(candidate);
                }
            }
            foreach(var candidate in candidates)
            {
                if(Volatile.Read(ref ended)!=0)return;
                var client=new TcpClient(AddressFamily.InterNetwork){NoDelay=true};
                try
                {
                    // The client is published before dialing so that a Finish during the connect
                    // closes it.
                    lock(gate)
                    {
                        if(ended!=0)
                        {client.Close();return;}
                        connected=client;
                    }
                    var dialing=client.ConnectAsync(candidate.Address,candidate.Port);
                    // After two seconds the client is closed, so the await below fails with a
                    // socket or disposed error and the next candidate is tried.
                    if(await Task.WhenAny(dialing,Task.Delay(2000)).ConfigureAwait(false)!=dialing)
                        client.Close();
                    await dialing.ConfigureAwait(false);
                    // Recorded so IsLocalConnector can recognise this connection.
                    localConnector=(IPEndPoint)client.Client.LocalEndPoint;
                    StartStream(client);
                    return;
                }
                catch(SocketException){client.Close();}
                catch(ObjectDisposedException){client.Close();}
            }
            // Reached when every candidate failed or there were none.
            throw new InvalidOperationException(
                "Windows не открыла локальное соединение для этого приглашения.");
        }
        internal int OpenForNativeViewer()
        {
            // Port 0 lets the system choose a free loopback port, which is returned; exclusive use
            // keeps another socket from binding the same port.
            listener=new TcpListener(IPAddress.Loopback,0);
            listener.Server.ExclusiveAddressUse=true;
            listener.Start(3);
            var port=((IPEndPoint)listener.LocalEndpoint).Port;
            AcceptNativeViewer(port);
            return port;
        }
        async Task AcceptNativeViewer(int port)
        {
            try
            {
                while(Volatile.Read(ref ended)==0)
                {
                    var native=await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    var remote=native.Client.RemoteEndPoint as IPEndPoint;
                    // Only a loopback connection that SameProcess shows as coming from this
                    // process is accepted, and the listener stops after it; any other connection
                    // is closed and the loop waits for the next.
                    if(remote!=null&&IPAddress.IsLoopback(remote.Address)&&SameProcess(remote.Port,port))
                    {
                        native.NoDelay=true;listener.Stop();StartStream(native);return;
                    }
                    native.Close();
                }
            }catch(Exception failure){Finish(Marshal.GetHRForException(failure));}
        }
        void StartStream(TcpClient client)
        {
            lock(gate)
            {
                if(ended!=0){client.Close();return;}
                connected=client;
            }
            // Copying runs on the thread pool so the caller is not blocked.
            Task.Run(()=>Run(client.GetStream()));
        }
        internal const int ConnectionInvalid=unchecked((int)0x800704CD);
        async Task Run(NetworkStream native)
        {
            try
            {
                // Each direction copies in blocks of 32768 bytes; the continuations observe their
                // exceptions so a faulted side raises no unobserved-task exception.
                var toSession=Task.Run(()=>native.CopyTo(session,32768));
                var toNative=Task.Run(()=>session.CopyTo(native,32768));
                foreach(var direction in new[]{toSession,toNative})
                    direction.ContinueWith(t=>{var unused=t.Exception;},
                                           TaskContinuationOptions.OnlyOnFaulted);
                // The outer await waits for whichever direction stops first and the inner one
                // rethrows its fault; a clean end reports ConnectionInvalid, a fault its own
                // HRESULT.
                await await Task.WhenAny(toSession,toNative).ConfigureAwait(false);
                Finish(ConnectionInvalid);
            }catch(Exception failure){Finish(Marshal.GetHRForException(failure));}
        }
        void Finish(int reason)
        {
            // The interlocked exchange lets only the first caller close the resources and report.
            if(Interlocked.Exchange(ref ended,1)!=0)return;
            lock(gate)
            {
                listener?.Stop();
                var socket=connected;if(socket!=null)socket.Close();
            }
            if(reason!=0)failed(reason);
        }
        const int TCP_TABLE_OWNER_PID_ALL=5;
        [DllImport("iphlpapi.dll")]
        static extern uint GetExtendedTcpTable(IntPtr table,ref int length,bool sort,
            int family,int tableClass,uint reserved);
        // The table stores ports in network byte order.
        static int Port(int value){return ((value&0xff)<<8)|((value>>8)&0xff);}
        // Whether the established loopback connection between the two ports is owned by this process.
        static bool SameProcess(int local,int remote)
        {
            // The first call, without a buffer, only learns the required size.
            var required=0;
            GetExtendedTcpTable(IntPtr.Zero,ref required,false,2,
                TCP_TABLE_OWNER_PID_ALL,0);
            int own;using(var process=Process.GetCurrentProcess())own=process.Id;
            var loopback=BitConverter.ToInt32(IPAddress.Loopback.GetAddressBytes(),0);
            // Up to three attempts, each sized from the latest required value, cover a table that
            // grows between calls; sizes below 4 bytes or above 16 MB are refused.
            for(var attempt=0;attempt<3&&required>=4&&required<=16777216;attempt++)
            {
                var reserved=required;
                var buffer=Marshal.AllocHGlobal(reserved);
                try
                {
                    var result=GetExtendedTcpTable(buffer,ref required,false,2,
                        TCP_TABLE_OWNER_PID_ALL,0);
                    // On this result the table outgrew the buffer and required holds the new size,
                    // so the loop retries.
                    if(result==122)continue;
                    if(result!=0)return false;
                    var rows=Marshal.ReadInt32(buffer);
                    // The row count must fit in the buffer after its 4-byte count, at 24 bytes a
                    // row.
                    if(rows<0||rows>(reserved-4)/24)return false;
                    for(var index=0;index<rows;index++)
                    {
                        var row=IntPtr.Add(buffer,4+index*24);
                        // Each row holds the state, local address, local port, remote address,
                        // remote port and owning process at offsets 0 to 20; a match needs both
                        // addresses to be loopback, the ports in the given roles and this process
                        // as owner.
                        if(Marshal.ReadInt32(row)==5&&
                           Marshal.ReadInt32(row,4)==loopback&&
                           Marshal.ReadInt32(row,12)==loopback&&
                           Port(Marshal.ReadInt32(row,8))==local&&
                           Port(Marshal.ReadInt32(row,16))==remote&&
                           Marshal.ReadInt32(row,20)==own)return true;
                    }
                    return false;
                }finally{Marshal.FreeHGlobal(buffer);}
            }
            return false;
        }
        public void Dispose(){Finish(0);}
    }
}
