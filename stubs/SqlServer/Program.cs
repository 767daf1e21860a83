using System;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>
    /// SqlServerStub.exe port login password databaseFile schemaFile...: serves until it is ended.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new TdsServer(int.Parse(args[0]), args[1], args[2], args[3]);
            string[] schemaFiles = new string[args.Length - 4];
            Array.Copy(args, 4, schemaFiles, 0, schemaFiles.Length);
            server.Start(schemaFiles);
            Console.WriteLine("SqlServerStub listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
