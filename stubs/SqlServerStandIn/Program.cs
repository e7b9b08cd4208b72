// A stand-in for SQL Server: it answers the TDS login (PRELOGIN, TLS, LOGIN7) and nothing more.
// Written from the TDS specification (MS-TDS); it runs no SQL and answers any later request with
// DONE. Start it with the port to listen on at 127.0.0.1 (0 = any free port).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace SqlServerStandIn
{
    public class Program
    {
        private const string CertificateSubject = "CN=SQL Server stand-in";
        // PRELOGIN reply: VERSION (6 bytes at 11: 16.0.2000) and ENCRYPTION (1 byte at 17: ON).
        private static readonly byte[] mPreLoginReply = { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF,
                                                          0x10, 0x00, 0x07, 0xD0, 0x00, 0x00, 0x01 };
        private static readonly byte[] mDone = { 0xFD, 0x00, 0x00, 0x00, 0x00, 0, 0, 0, 0, 0, 0, 0, 0 };

        public static void Main(string[] args)
        {
            X509Certificate2 certificate = CreateTrustedCertificate();
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine(string.Format("Listening on 127.0.0.1:{0}", ((IPEndPoint)listener.LocalEndpoint).Port));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client, certificate));
            }
        }

        // The client validates the server's certificate, so a self-signed one for localhost is
        // trusted in the current user's root store, replacing the ones added before.
        private static X509Certificate2 CreateTrustedCertificate()
        {
            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CertificateSubject, false));
                CertificateRequest request = new CertificateRequest(CertificateSubject, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                store.Add(certificate);
                return certificate;
            }
        }

        /// <summary>
        /// Any LOGIN7 gets a successful reply without its password being read, unlike SQL Server,
        /// which refuses a login with wrong credentials.
        /// </summary>
        private static void Serve(TcpClient client, X509Certificate2 certificate)
        {
            using (client)
            {
                NetworkStream network = client.GetStream();
                ReadMessage(network);
                WriteMessage(network, 0x04, mPreLoginReply);
                HandshakeStream handshake = new HandshakeStream(network);
                SslStream ssl = new SslStream(handshake);
                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                handshake.Done = true;

                byte[] login = ReadMessage(ssl);
                Console.WriteLine(string.Format("LOGIN7 user={0} database={1}", ReadLoginString(login, 40), ReadLoginString(login, 68)));
                byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
                MemoryStream reply = new MemoryStream();
                reply.WriteByte(0xAD);
                reply.Write(BitConverter.GetBytes((ushort)(10 + name.Length)));
                reply.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
                reply.Write(name);
                reply.Write(new byte[] { 0x10, 0x00, 0x07, 0xD0 });
                reply.Write(mDone);
                WriteMessage(ssl, 0x04, reply.ToArray());
                while (ReadMessage(ssl) != null)
                {
                    WriteMessage(ssl, 0x04, mDone);
                }
            }
        }

        // LOGIN7 keeps each string's offset and length (in characters) at a fixed place.
        private static string ReadLoginString(byte[] login, int place)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, place), 2 * BitConverter.ToUInt16(login, place + 2));
        }

        // Reads the packets of one message up to the one marked end of message; null when closed.
        private static byte[] ReadMessage(Stream stream)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    return null;
                }
                byte[] data = new byte[(header[2] << 8) + header[3] - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static void WriteMessage(Stream stream, byte type, byte[] data)
        {
            int length = data.Length + 8;
            stream.Write(new byte[] { type, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(data);
            stream.Flush();
        }

        // Carries the TLS handshake inside PRELOGIN packets; once Done, bytes pass as they are.
        private class HandshakeStream : Stream
        {
            private readonly Stream mInner;
            private int mLeft;
            public bool Done { get; set; }

            public HandshakeStream(Stream inner)
            {
                mInner = inner;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (Done)
                {
                    return mInner.Read(buffer, offset, count);
                }
                if (mLeft == 0)
                {
                    byte[] header = new byte[8];
                    mInner.ReadExactly(header);
                    mLeft = (header[2] << 8) + header[3] - 8;
                }
                int read = mInner.Read(buffer, offset, Math.Min(count, mLeft));
                mLeft -= read;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (Done)
                {
                    mInner.Write(buffer, offset, count);
                }
                else
                {
                    WriteMessage(mInner, 0x12, buffer[offset..(offset + count)]);
                }
            }

            public override void Flush()
            {
                mInner.Flush();
            }

            public override bool CanRead { get { return true; } }
            public override bool CanWrite { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
