using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DraveNor;

// A small HTTP endpoint on 127.0.0.1:3911 through which a web page can send a command to the drawing window.
// Only a request that carries the X-KPenLab header, names this endpoint itself (127.0.0.1:3911 or
// localhost:3911) as its Host and posts to /api/cmd is passed on; everything else is answered with
// {"handled":false}, and the connection closes after each answer.
//
// Started once, when the drawing window is up. The port being taken is ignored quietly, since there is
// nothing a user could do about it.
static class Bridge
{
    static TcpListener? _listener;

    public static void Start()
    {
        if (_listener is not null) return;
        try {
            _listener = new TcpListener(IPAddress.Loopback, 3911);
            _listener.Start();
        } catch (SocketException) { _listener = null; return; } // another copy has it; there is just no other way in
        Task.Run(async () => {
            while (_listener is not null) {
                TcpClient c;
                // A failed accept, including the listener being stopped, ends the loop for good;
                // nothing restarts it.
                try { c = await _listener.AcceptTcpClientAsync(); } catch (Exception) { break; }
                // Each connection is served on its own task so a slow client cannot hold up the
                // next accept.
                _ = Task.Run(() => Serve(c));
            }
        });
    }

    // One request in each direction, a question to the drawing window carried on its own thread and the answer
    // back down the same connection. Time is watched here too: somebody who has given up on it must not still
    // be waiting on ours.
    static async Task Serve(TcpClient c)
    {
        using (c) {
            // Four seconds each way on the socket; a client that stops sending mid-request is
            // dropped.
            c.SendTimeout = c.ReceiveTimeout = 4000;
            var s = c.GetStream();
            // A request is its head then however much body the head says it has. The browser keeps what is on
            // the other end open, so reading until it gives up is not a test of how much it has to say.
            var head = new StringBuilder();
            var one = new byte[1];
            // The head is read a byte at a time so nothing past the blank line is consumed; those
            // bytes belong to the body. More than 16384 characters of head stops reading and the
            // rest is treated as body.
            while (head.Length < 16384) {
                // A client that closes before the head is complete gets no answer at all.
                if (await s.ReadAsync(one.AsMemory(0, 1)) == 0) return;
                head.Append((char)one[0]);
                if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
            }
            var text = head.ToString();
            var first = text.Split("\r\n")[0];
            var n = 0;
            var ours = false;
            var hosts = 0;
            var local = false;
            foreach (var ln in text.Split("\r\n")) {
                // A missing or unparsable Content-Length leaves n at 0, so no body is read.
                if (ln.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(ln[15..].Trim(), out n);
                if (ln.StartsWith("X-KPenLab:", StringComparison.OrdinalIgnoreCase)) ours = true;
                // Every Host line is counted and only the last one's value is kept, which is why
                // exactly one is required below.
                if (ln.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)) { hosts++; local = IsLocalHost(ln[5..].Trim()); }
            }
            // A page that reached this port under some other name (a domain pointed at 127.0.0.1) is not let through.
            ours = ours && hosts == 1 && local;
            // The body is read as bytes, up to the length the head gave and never more than a megabyte.
            var body = new byte[Math.Clamp(n, 0, 1024 * 1024)];
            var got = 0;
            // A client that closes early leaves got short of the stated length; only the bytes
            // that arrived are decoded.
            while (got < body.Length) { var k = await s.ReadAsync(body.AsMemory(got)); if (k == 0) break; got += k; }

            string answer = "{\"handled\":false}";
            if (ours && first.StartsWith("POST /api/cmd ", StringComparison.Ordinal)) {
                var f = PenForm.Main;
                if (f is not null && !f.IsDisposed) {
                    var done = new TaskCompletionSource<string>();
                    // Command runs on the window's thread; the result comes back through done so
                    // this task never touches the form.
                    f.BeginInvoke(async () => {
                        try { done.TrySetResult(f.LayerOpen ? await f.Command(Encoding.UTF8.GetString(body, 0, got)) : "{\"handled\":false}"); }
                        catch (Exception x) { done.TrySetResult("{\"handled\":false,\"msg\":" + JsonSerializer.Serialize(x.Message) + "}"); }
                    });
                    // 3500 ms is kept under the 4000 ms socket timeout so the answer can still be
                    // written before the client is cut off.
                    var winner = await Task.WhenAny(done.Task, Task.Delay(3500));
                    if (winner == done.Task) answer = done.Task.Result;
                    // Otherwise the answer stays {"handled":false}.
                }
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            var replyHead = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            await s.WriteAsync(replyHead);
            await s.WriteAsync(bytes);
        }
    }

    static bool IsLocalHost(string host) =>
        string.Equals(host, "127.0.0.1:3911", StringComparison.OrdinalIgnoreCase)
        || string.Equals(host, "localhost:3911", StringComparison.OrdinalIgnoreCase);
}
