/*
 * Runs the listener, or a scripted HttpListener, on a free loopback port and drives a client pool
 * whose prefixes name that URL as their source. The first test goes through a get, a refused get,
 * a put-back and a second get. The second test checks what the client's file holds when the server
 * accepts the first put-back and refuses the second. Helpers read the client's saved file through
 * its own stream and turn a thrown exception into its message.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IxvoNex;
using Xunit;

public class LbStandardOidListenerTests
{
    [Fact]
    public void ClientGetsAndPutsPostfixesThroughTheServer()
    {
        string serverDir = CLbStandardOidPoolTests.NewFolder();
        CLbStandardOidPool serverPool = new CLbStandardOidPool(serverDir);
        serverPool.createPrefix("ABCD1234", "");
        serverPool.putRange("ABCD1234", "00000000", "000000ff");
        // The pool is closed before the server opens the same folder.
        CLbStandardOidPoolTests.Close(serverPool);

        string url = FreeUrl();
        LbStandardOidListener server = new LbStandardOidListener(url, serverDir);
        // A background thread keeps the endless RunIt loop from holding the test process open.
        new Thread(server.RunIt) { IsBackground = true }.Start();

        CLbStandardOidPool client = new CLbStandardOidPool(CLbStandardOidPoolTests.NewFolder());
        client.createPrefix("ABCD1234", url);
        client.createPrefix("EEEE0000", url);
        // Polls up to 50 times, 100 ms apart, until the server answers; an unknown-prefix reply
        // shows it is up, since EEEE0000 exists only on the client.
        for (int i = 0; i < 50 && Throws(() => client.allocatePostfix("EEEE0000", 1)).Contains("unknown prefix") == false; i++)
        {
            Thread.Sleep(100);
        }
        Assert.Contains("unknown prefix", Throws(() => client.allocatePostfix("EEEE0000", 1)));

        // Gets 00..0f, and the client's file records them.
        Assert.True(client.allocatePostfix("ABCD1234", 16));
        Assert.Contains("<postfix start=\"00000000\" end=\"0000000f\">", Saved(client.mReservedRanges["ABCD1234"]));
        // 241 is more than the 240 left on the server, so the get is refused and the server's
        // message arrives in the exception.
        Assert.Contains("only 240", Throws(() => client.allocatePostfix("ABCD1234", 241)));

        // All 16 go back to the server; the client's count drops to 0 and its file holds no
        // postfix.
        Assert.True(client.releasePostfixes("ABCD1234"));
        Assert.Equal("cnt=0, src=" + url, client.mReservedRanges["ABCD1234"].ToString());
        Assert.DoesNotContain("<postfix", Saved(client.mReservedRanges["ABCD1234"]));
        // The server holds all 256 again, so it hands them out in one piece.
        Assert.True(client.allocatePostfix("ABCD1234", 256));
        Assert.Equal("cnt=256, src=" + url, client.mReservedRanges["ABCD1234"].ToString());
    }

    [Fact]
    public void PostfixesHandedBackBeforeAFailedPutStayGone()
    {
        string url = FreeUrl();
        HttpListener server = new HttpListener();
        server.Prefixes.Add(url + "/");
        server.Start();
        // Answers exactly two requests, then the thread ends.
        new Thread(() =>
        {
            // Takes the first range back and refuses the second.
            foreach (string status in new string[] { "ok", "error" })
            {
                HttpListenerContext c = server.GetContext();
                byte[] buf = Encoding.UTF8.GetBytes("<standardoid status=\"" + status + "\" desc=\"refused\"></standardoid>");
                c.Response.OutputStream.Write(buf, 0, buf.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();

        CLbStandardOidPool client = new CLbStandardOidPool(CLbStandardOidPoolTests.NewFolder());
        client.createPrefix("ABCD1234", url);
        // Two separate ranges, 00..0f and 20..2f, so releasing sends two puts.
        client.putRange("ABCD1234", "00000000", "0000000f");
        client.putRange("ABCD1234", "00000020", "0000002f");
        // The second put's "refused" description comes through as the exception message.
        Assert.Contains("refused", Throws(() => client.releasePostfixes("ABCD1234")));
        // 00..0f, accepted by the first put, is gone from the client's file even though the
        // release failed overall.
        Assert.DoesNotContain("\"00000000\"", Saved(client.mReservedRanges["ABCD1234"]));
    }

    private static string FreeUrl()
    {
        // Port 0 lets the system pick a free port, which is released at once so the listener can
        // bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        int port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        return "http://localhost:" + port + "/my_own_oids";
    }

    // The pool keeps the file open and unshared, so it is read through the pool's own stream.
    private static string Saved(CLbStandardOidPool.tReserved r)
    {
        // Rewinds so the whole file is read, wherever the stream was left.
        r.mStream.Position = 0;
        return new StreamReader(r.mStream).ReadToEnd();
    }

    /// <summary>
    /// Returns an empty string when nothing throws, so a Contains check on it fails.
    /// </summary>
    private static string Throws(Action a)
    {
        try
        {
            a();
        }
        catch (Exception e)
        {
            return e.Message;
        }
        return "";
    }
}
