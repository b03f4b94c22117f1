// Stand-in for Microsoft SQL Server, which can't be had on this machine. It speaks enough of TDS
// (MS-TDS) for System.Data.SqlClient, answers the SQL Browser instance query on UDP 1434, parses
// each T-SQL batch with ScriptDom, runs its control flow itself and hands every statement to
// SQLite (one database file per catalog). Listens on 127.0.0.1 only.
// Usage: SqlServer --data <folder> [--schema <T-SQL script run into each new catalog>] [--port <tcp port, 0 = any>]
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        string data = "data", schema = null;
        int port = 14330;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--data": data = args[i + 1]; break;
                case "--schema": schema = File.ReadAllText(args[i + 1]); break;
                case "--port": port = int.Parse(args[i + 1]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); Environment.Exit(2); break;
            }
        }
        Directory.CreateDirectory(data);
        var engine = new Engine(data, schema);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Bound before the server reports itself ready, so a second stand-in fails at once.
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
        new Thread(() => Browser(udp, port)) { IsBackground = true }.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new TdsSession(client, engine).Run()) { IsBackground = true }.Start();
        }
    }

    // SQL Server Resolution Protocol: any instance name is answered with this server's TCP port.
    static void Browser(UdpClient udp, int port)
    {
        while (true)
        {
            IPEndPoint from = null;
            byte[] request = udp.Receive(ref from);
            if (request.Length == 0 || request[0] < 0x02 || request[0] > 0x04) continue;
            string instance = request[0] == 0x04 ? Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0') : "MSSQLSERVER";
            byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance
                + ";IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
            byte[] reply = new byte[text.Length + 3];
            reply[0] = 0x05;
            BitConverter.GetBytes((ushort)text.Length).CopyTo(reply, 1);
            text.CopyTo(reply, 3);
            udp.Send(reply, reply.Length, from);
        }
    }
}
