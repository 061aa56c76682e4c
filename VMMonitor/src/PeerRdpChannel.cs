/*
 * Creates a short-lived self-signed certificate for one support session, opens a WebSocket to the
 * relay, and runs TLS 1.2 over it, with each side checking the other's certificate against an
 * expected SHA-256 pin. The parameterless constructor creates the key and certificate once.
 * NewConnection makes further channels that share that certificate and fingerprint but own their
 * own socket. Open is called once per channel and returns the authenticated SslStream, which sits
 * on Records, a Stream that maps each TLS record to one binary WebSocket frame. Dispose cancels
 * the shared token, aborts the socket and releases everything the channel owns.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Net = System.Net;
using Tls = System.Security.Authentication.SslProtocols;
namespace VMMonitor
{
    /// <summary>One support session, from its relay leg to the native viewer leg.</summary>
    sealed class PeerRdpChannel:IDisposable
    {
        /// <summary>
        /// Null in channels made by NewConnection, so only the identity channel disposes a key.
        /// </summary>
        readonly RSACng key;
        readonly X509Certificate2 certificate;
        /// <summary>
        /// Cancelled once by Dispose; it also stops the blocking sends and receives in Records and
        /// is the parent of Open's deadline.
        /// </summary>
        readonly CancellationTokenSource ending=new CancellationTokenSource();
        readonly ClientWebSocket socket=new ClientWebSocket();
        SslStream tls;
        public readonly string Fingerprint;
        internal PeerRdpChannel()
        {
            key=new RSACng(2048);
            var request=new CertificateRequest("CN=VM Monitor support session",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(
                X509KeyUsageFlags.DigitalSignature|X509KeyUsageFlags.KeyEncipherment,true));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection{
                new Oid("1.3.6.1.5.5.7.3.1"),new Oid("1.3.6.1.5.5.7.3.2")},false));
            // Validity begins five minutes before now and ends forty minutes after, so a peer
            // whose clock is a few minutes behind still accepts the certificate.
            using(var signed=request.CreateSelfSigned(
                    DateTimeOffset.UtcNow.AddMinutes(-5),DateTimeOffset.UtcNow.AddMinutes(40))){
                // The certificate is exported to PFX under a random throwaway password and
                // reloaded into the user key set; the exported bytes are zeroed in finally even if
                // loading fails.
                var password=Guid.NewGuid().ToString("N");
                var pfx=signed.Export(X509ContentType.Pfx,password);
                try{
                    certificate=new X509Certificate2(pfx,password,X509KeyStorageFlags.UserKeySet);
                }finally{Array.Clear(pfx,0,pfx.Length);}
            }
            // Open compares the peer's certificate with a value in this form, lowercase hex of the
            // SHA-256 of the DER bytes.
            Fingerprint=Pin(certificate);
        }
        PeerRdpChannel(PeerRdpChannel identity)
        {
            // The certificate is copied into a new object so each channel can dispose its own; key
            // stays null here.
            certificate=new X509Certificate2(identity.certificate);
            Fingerprint=identity.Fingerprint;
        }
        internal PeerRdpChannel NewConnection(){return new PeerRdpChannel(this);}
        /// <summary>
        /// Hashes the raw DER bytes and formats them as 64 lowercase hex characters without dashes,
        /// so the bytes 0xAB, 0x01 would give "ab01".
        /// </summary>
        static string Pin(X509Certificate cert)
        {
            using(var sha=SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(cert.GetRawCertData())).Replace("-","").ToLowerInvariant();
        }
        internal async Task<Stream> Open(bool target,string relay,string session,
                                         string ticket,string expected)
        {
            var source=new Uri(relay);
            // Only https relays are accepted, or plain http when the host is loopback; they become
            // wss and ws respectively.
            if(!(source.Scheme=="https"||(source.Scheme=="http"&&source.IsLoopback)))
                throw new InvalidOperationException(
                    "Сеанс Windows требует защищённое соединение с реле.");
            var endpoint=new UriBuilder(source){
                Scheme=source.Scheme=="https"?"wss":"ws",
                Path="/v1/pcs/peer-assist/rdp",Query="",Fragment=""};
            // Port -1 makes UriBuilder leave the default port out of the URI.
            if(source.IsDefaultPort)endpoint.Port=-1;
            socket.Options.AddSubProtocol("vmmonitor.rdp.v1");
            socket.Options.SetRequestHeader("Authorization","Bearer "+ticket);
            socket.Options.SetRequestHeader("X-VMMonitor-Session",session);
            socket.Options.KeepAliveInterval=TimeSpan.FromSeconds(8);
            // The deadline ends the connect and the handshake after 15 seconds or on Dispose; its
            // registration aborts the socket because a synchronous handshake blocked inside
            // Records does not observe the token.
            using(var deadline=CancellationTokenSource.CreateLinkedTokenSource(ending.Token))
            {
                deadline.CancelAfter(TimeSpan.FromSeconds(15));
                using(deadline.Token.Register(()=>{socket.Abort();}))
                {
                    await socket.ConnectAsync(endpoint.Uri,deadline.Token).ConfigureAwait(false);
                    // The validation callback ignores chain errors and accepts only a certificate
                    // whose pin equals expected; the selection callback always offers this
                    // channel's certificate.
                    tls=new SslStream(new Records(socket,ending.Token),false,
                        (sender,cert,chain,error)=>cert!=null&&Pin(cert)==expected,
                        (sender,name,available,remote,issuers)=>certificate);
                    // The handshake runs synchronously on the thread pool. target picks the TLS
                    // role, and the server side demands a client certificate so both pins are
                    // checked.
                    await Task.Run(()=>{
                        if(target)tls.AuthenticateAsServer(certificate,true,Tls.Tls12,false);
                        else tls.AuthenticateAsClient("vmmonitor-peer",
                            new X509CertificateCollection{certificate},Tls.Tls12,false);
                    },deadline.Token).ConfigureAwait(false);
                    // Both certificates must have been exchanged, not only the server's.
                    if(!tls.IsMutuallyAuthenticated)
                        throw new AuthenticationException(
                            "Windows не подтвердила оба компьютера.");
                }
            }
            return tls;
        }
        public void Dispose()
        {
            // Repeated calls return here, so everything is released once.
            if(ending.IsCancellationRequested)return;
            ending.Cancel();
            // Aborting first makes blocked reads and writes inside Records fail before the TLS
            // stream is disposed; errors from that teardown are ignored.
            socket.Abort();
            try{tls?.Dispose();}
            catch(IOException){}
            catch(InvalidOperationException){}
            catch(WebSocketException){}
            finally
            {
                socket.Dispose();
                certificate.Dispose();
                key?.Dispose();
            }
        }
        // One TLS record per WebSocket frame, carrying exactly one record.
        sealed class Records:Stream
        {
            const int MaxRecord=18437;
            readonly ClientWebSocket socket;readonly CancellationToken stop;
            /// <summary>
            /// incoming holds one whole received record, with next and received marking the part
            /// not yet read; outgoing assembles the record being written, pending counting the
            /// bytes filled so far.
            /// </summary>
            readonly byte[] incoming=new byte[MaxRecord],outgoing=new byte[MaxRecord];
            int next,received,pending;
            internal Records(ClientWebSocket socket,CancellationToken stop)
            {this.socket=socket;this.stop=stop;}
            static int Size(byte[] record)
            {
                // A header is one content-type byte, two version bytes and a big-endian length, so
                // the header 0x17 0x03 0x03 0x01 0x00 gives 5+256=261 bytes. Content types outside
                // 20–23, a major version other than 3, an oversize record or an empty body are
                // rejected.
                var size=5+(record[3]<<8)+record[4];
                if(record[0]<20||record[0]>23||record[1]!=3||
                   size>MaxRecord||size==5)
                    throw new IOException("Недействительная запись TLS.");
                return size;
            }
            public override int Read(byte[] buffer,int offset,int count)
            {
                if(count==0)return 0;
                // A new message is fetched only after the previous record has been handed out in
                // full; its fragments are appended until EndOfMessage.
                if(next==received)
                {
                    next=received=0;
                    WebSocketReceiveResult frame;
                    do
                    {
                        // A message that has filled the buffer without ending is longer than any
                        // allowed record.
                        if(received==MaxRecord)
                            throw new IOException("Запись превышает допустимый размер.");
                        frame=socket.ReceiveAsync(
                            new ArraySegment<byte>(incoming,received,MaxRecord-received),
                            stop).GetAwaiter().GetResult();
                        // A Close frame ends the stream as a zero-length read.
                        if(frame.MessageType==WebSocketMessageType.Close)return 0;
                        if(frame.MessageType!=WebSocketMessageType.Binary)
                            throw new IOException("Недействительный тип данных.");
                        received+=frame.Count;
                    }while(!frame.EndOfMessage);
                    // The assembled message must be exactly one complete record, as its own header
                    // states.
                    if(received<5||received!=Size(incoming))
                        throw new IOException("Запись TLS оборвалась.");
                }
                // A read may return part of a record; later calls serve the rest from incoming
                // without touching the socket.
                var length=Math.Min(count,received-next);
                Buffer.BlockCopy(incoming,next,buffer,offset,length);
                next+=length;
                return length;
            }
            public override void Write(byte[] buffer,int offset,int count)
            {
                while(count>0)
                {
                    // Until the five header bytes are in, only those are copied; then the header's
                    // length tells how many more bytes belong to the record. A 261-byte record
                    // written in chunks of 100 is sent as one frame during the third chunk, and
                    // that chunk's remaining 39 bytes start the next record.
                    var need=pending<5?5:Size(outgoing);
                    var length=Math.Min(count,need-pending);
                    Buffer.BlockCopy(buffer,offset,outgoing,pending,length);
                    pending+=length;offset+=length;count-=length;
                    if(pending>=5&&pending==Size(outgoing))
                    {
                        socket.SendAsync(new ArraySegment<byte>(outgoing,0,pending),
                            WebSocketMessageType.Binary,true,stop).GetAwaiter().GetResult();
                        pending=0;
                    }
                }
            }
            public override bool CanRead{get{return true;}}
            public override bool CanWrite{get{return true;}}
            public override bool CanSeek{get{return false;}}
            public override long Length{get{throw new NotSupportedException();}}
            public override long Position
            {
                get{throw new NotSupportedException();}
                set{throw new NotSupportedException();}
            }
            /// <summary>
            /// Nothing to do, because Write sends each record as soon as it is complete.
            /// </summary>
            public override void Flush(){}
            public override long Seek(long offset,SeekOrigin origin)
            {throw new NotSupportedException();}
            public override void SetLength(long value){throw new NotSupportedException();}
        }
    }
}
