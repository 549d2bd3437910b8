/*
 * Stand-in for SQL Server with Service Broker query notifications, not SQL Server: a TDS listener on
 * 127.0.0.1 that keeps no rows. A select with a query-notification header subscribes its table; an
 * INSERT, UPDATE or DELETE on it, from a batch or a console line, notifies once through the service's
 * held RECEIVE. A select of * is Invalid at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Callabex.SqlServerDependency.Stubs
{
    public static class SqlServerStandIn
    {
        private static readonly List<String[]> Subscriptions = new List<String[]>();
        private static readonly Dictionary<String, Queue<String>> Queues = new Dictionary<String, Queue<String>>();
        private static readonly Dictionary<String, Stream> Waiting = new Dictionary<String, Stream>();

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in on port {0}: type INSERT, UPDATE or DELETE lines.", args[0]);
            String Line;
            while ((Line = Console.ReadLine()) != null) Changes(Line);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(int Port)
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    Stream S = Listener.AcceptTcpClient().GetStream();
                    new Thread(() => Serve(S)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void Serve(Stream S)
        {
            try
            {
                while (true)
                {
                    MemoryStream Data = new MemoryStream();
                    byte[] Head = new byte[8];
                    do
                    {
                        S.ReadExactly(Head);
                        byte[] Body = new byte[(Head[2] << 8 | Head[3]) - 8];
                        S.ReadExactly(Body);
                        Data.Write(Body);
                    } while ((Head[1] & 1) == 0);
                    byte[] D = Data.ToArray();
                    String Text = Head[0] == 1 || Head[0] == 3 ? Encoding.Unicode.GetString(D, BitConverter.ToInt32(D, 0), D.Length - BitConverter.ToInt32(D, 0)) : "";
                    Match Receive = Regex.Match(Text, @"RECEIVE .*? from \[(.+?)\]");
                    // The login that follows this prelogin reply is accepted without any check of
                    // user, password or database, where SQL Server refuses a login it cannot
                    // verify.
                    if (Head[0] == 0x12) Send(S, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    else if (Head[0] == 0x10) Send(S, Concat(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0 }, Encoding.ASCII.GetBytes("Ver\0"), Done(0xFD, 0)));
                    // Begin transaction gets a descriptor; commit and rollback give it back.
                    else if (Head[0] == 0x0E) Send(S, Concat(D[22] == 5 ? new byte[] { 0xE3, 11, 0, 8, 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0xE3, 11, 0, (byte)(D[22] + 2), 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 }, Done(0xFD, 0)));
                    else if (Head[0] == 6) { Send(S, Done(0xFD, 0x20)); Drop(S); }
                    // The first RECEIVE of a service, while the listener starts, is answered at once.
                    else if (Receive.Success) lock (Waiting)
                        if (Queues.TryAdd(Receive.Groups[1].Value, new Queue<String>())) Send(S, Done(0xFE, 0));
                        else { Waiting[Receive.Groups[1].Value] = S; Deliver(Receive.Groups[1].Value); }
                    else if (Text.Contains("@dialog_handle"))
                    {
                        byte[] Name = Encoding.Unicode.GetBytes("@dialog_handle");
                        Send(S, Concat(new byte[] { 0xAC, 2, 0, 14 }, Name, new byte[] { 1, 0, 0, 0, 0, 1, 0, 0x24, 16, 16 }, Guid.NewGuid().ToByteArray(), Done(0xFE, 0)));
                    }
                    else
                    {
                        // Any batch that mentions is_broker_enabled gets one row with the value 1,
                        // whatever database it asks about, where SQL Server reports each
                        // database's own setting.
                        Send(S, Text.Contains("is_broker_enabled") ? Concat(new byte[] { 0x81, 1, 0, 0, 0, 0, 0, 0, 0, 0x32, 0, 0xD1, 1 }, Done(0xFD, 0x10)) : Done(0xFD, 0));
                        // Only SQL batch requests (type 1) are checked for a query-notification
                        // header here, so a parameterized command sent as an RPC request never
                        // subscribes; SQL Server also accepts that header on RPC requests.
                        if (Head[0] == 1 && BitConverter.ToInt32(D, 0) > 22 && D[26] == 1) Subscribe(D, Text);
                        Changes(Text);
                    }
                }
            }
            catch (Exception) { Drop(S); }
        }

        private static void Drop(Stream S)
        {
            lock (Waiting) foreach (String Service in new List<String>(Waiting.Keys)) if (Waiting[Service] == S) Waiting.Remove(Service);
        }

        // The query-notification header holds the message text, then "service=NAME;...".
        private static void Subscribe(byte[] D, String Select)
        {
            int Length = BitConverter.ToUInt16(D, 28);
            String Message = Encoding.Unicode.GetString(D, 30, Length);
            String Service = Regex.Match(Encoding.Unicode.GetString(D, 32 + Length, BitConverter.ToUInt16(D, 30 + Length)), "Service=\"([^\"]+)").Groups[1].Value;
            lock (Waiting)
            {
                if (Select.Contains("*")) Post(Service, Message, "subscribe", "statement", "invalid");
                else Subscriptions.Add(new[] { Message, Service, Regex.Match(Select, @"FROM\s+(\[?\w+\]?\.)*\[?(\w+)", RegexOptions.IgnoreCase).Groups[2].Value.ToLower() });
            }
        }

        private static void Changes(String Sql)
        {
            foreach (Match M in Regex.Matches(Sql, @"(?:^|;)\s*(INSERT|UPDATE|DELETE)\s+(INTO\s+|FROM\s+)?(\[?\w+\]?\.)*\[?(\w+)", RegexOptions.IgnoreCase))
                lock (Waiting)
                    foreach (String[] Subscription in Subscriptions.ToArray())
                        if (Subscription[2] == M.Groups[4].Value.ToLower())
                        {
                            Subscriptions.Remove(Subscription);
                            Post(Subscription[1], Subscription[0], "change", "data", M.Groups[1].Value.ToLower());
                        }
        }

        private static void Post(String Service, String Message, String Type, String Source, String Info)
        {
            Queues[Service].Enqueue(String.Format("<QueryNotification type=\"{0}\" source=\"{1}\" info=\"{2}\"><Message>{3}</Message></QueryNotification>", Type, Source, Info, Message));
            Deliver(Service);
        }

        // Answers the held RECEIVE of the service with its oldest message: type name, handle, body.
        private static void Deliver(String Service)
        {
            if (!Waiting.ContainsKey(Service) || Queues[Service].Count == 0) return;
            byte[] TypeName = Encoding.Unicode.GetBytes("http://schemas.microsoft.com/SQL/Notifications/QueryNotification");
            byte[] Body = Encoding.Unicode.GetBytes(Queues[Service].Dequeue());
            Send(Waiting[Service], Concat(new byte[] { 0x81, 3, 0, 0, 0, 0, 0, 0, 0, 0xE7, 0, 2, 9, 4, 0xD0, 0, 0x34, 0, 0, 0, 0, 0, 0, 0, 0x24, 16, 0, 0, 0, 0, 0, 0, 0, 0xF1, 0, 0, 0xD1 },
                BitConverter.GetBytes((ushort)TypeName.Length), TypeName, new byte[] { 16 }, Guid.NewGuid().ToByteArray(),
                BitConverter.GetBytes((long)Body.Length), BitConverter.GetBytes(Body.Length), Body, new byte[4], Done(0xFE, 0x10)));
            Waiting.Remove(Service);
        }

        private static byte[] Done(byte Token, byte Status)
        {
            byte[] B = new byte[13];
            B[0] = Token; B[1] = Status; B[5] = (byte)(Status >> 4 & 1);
            return B;
        }

        private static byte[] Concat(params byte[][] Parts)
        {
            MemoryStream M = new MemoryStream();
            foreach (byte[] P in Parts) M.Write(P);
            return M.ToArray();
        }

        private static void Send(Stream S, byte[] Payload)
        {
            byte[] Head = { 4, 1, (byte)((Payload.Length + 8) >> 8), (byte)(Payload.Length + 8), 0, 0, 1, 0 };
            lock (S) S.Write(Concat(Head, Payload));
        }
    }
}
