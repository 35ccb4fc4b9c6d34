// Stand-in for the soft-key server Server.exe (README): listens on 127.0.0.1 at the ServerPort of its
// Server.exe.config and answers POST /Actions/SoftKeyHostCode with this machine's terminal code.
using System;
using System.Configuration;
using System.Net;
using System.Text;

static class Server
{
    static void Main()
    {
        int port;
        if (!int.TryParse(ConfigurationManager.AppSettings["ServerPort"], out port) || port < 5000)
        {
            port = 11108;
        }
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase) && context.Request.Url.AbsolutePath == "/Actions/SoftKeyHostCode")
            {
                byte[] body = Encoding.UTF8.GetBytes("{\"Code\":0,\"Data\":{\"Content\":\"" + HostCode.Compute() + "\"}}");
                context.Response.ContentType = "application/json;charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
