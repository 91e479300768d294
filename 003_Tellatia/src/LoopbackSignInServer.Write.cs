using System.Globalization;
using System.IO;
using System.Text;

namespace Tellatia
{
    public sealed partial class LoopbackSignInServer
    {
        /// <summary>
        /// Sends a response: status line, the body's type and length, and the body. Every connection
        /// serves one request, so the response says the connection closes after it.
        /// </summary>
        static void Write(Stream stream, Response response)
        {
            var body = Encoding.UTF8.GetBytes(response.Body ?? "");
            var head = "HTTP/1.1 " + response.Status.ToString(CultureInfo.InvariantCulture) + " " + Reason(response.Status) + "\r\n"
                + "Content-Type: " + response.ContentType + "\r\n"
                + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                + "Cache-Control: no-store\r\n"
                + "Connection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
