/*
 * Console entry point that applies every pending update script, with no upper limit on the
 * revision. The first argument is the connection string and the second is the script folder. It
 * prints progress as the IProgress sink, and it returns 0 on success or -1 after printing any
 * error, missing arguments included.
 */
using System;
using System.Data.SqlClient;
using BackupLib;

namespace DBUpdater
{
    class Program : IProgress
    {
        static int Main(string[] args)
        {
            Program p = new Program();
            try
            {
                DBUpdater updater = new DBUpdater(args[0], args[1]);
                updater.DoUpdate(int.MaxValue, p);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed updating the database: " + ex.Message);
                return -1;
            }
        }


        public void Log(string txt)
        {
            Console.WriteLine(txt);
        }

        public void IncProgress()
        {

        }

        public void SetStatusText(string txt)
        {

        }

        public void Done()
        {
            Console.WriteLine("Done");
        }

        public void Failure(string txt)
        {
            Console.Error.WriteLine("Failure: " + txt);
        }

        public void CloseLog()
        {

        }
    }
}
