// Does the COM host's part, as there is no COM here: creates KNmRprem, connects, logs in and
// shows the server's answers. Usage: Client <host:port> <service> <user> <password>
using System;
using KNmRpremBD;

namespace Client
{
    static class Program
    {
        static void Main(String[] args)
        {
            var knm = new KNmRprem();
            knm.Set_Appserver(args[0], args[1]);
            object data_out;
            String error;
            if (knm.ProgramLogin(new object[] { args[2], args[3] }, out data_out, out error) != 0)
            {
                Console.WriteLine("Login refused: " + error);
                return;
            }
            Console.WriteLine("Logged in: " + String.Join(", ", (object[])data_out));
            Console.WriteLine("Server date: " + knm.BuscarFechaServidor());
            Console.WriteLine("Providers: " + knm.AS_GetProviderNames());
            knm.Dispose();
        }
    }
}
