// Example host of RealTimeServer.dll: the part of the product's agent service that starts and stops
// real-time classification, and no more. It reads a profile, runs StartRealTimeServer on a thread, and on
// Enter (or the end of its input) calls StopRealTimeClassification and waits for the loop to end. The
// central database is the dbinfo.dat beside the assembly, as the library reads it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DataAccessLayer;
using RealTimeServer;
using XMLManager;

namespace RealTimeHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: RealTimeHost.exe PROFILE.xml FSA_SERVER FSA_DATABASE SQL_USER ENCRYPTED_PASSWORD PROFILE_ID");
                return 2;
            }
            Profile ObjProfile = (Profile)XMLParser.ParseXML(args[0], typeof(Profile));
            DatabaseInfo ObjFSADBInfo = new DatabaseInfo { ServerName = args[1], DatabaseName = args[2], UserName = args[3], Password = args[4] };
            int iProfileID = int.Parse(args[5]);

            RealTimeClassification ObjClassifier = new RealTimeClassification();
            ObjClassifier.m_ProfileFolderpath = Path.GetDirectoryName(Path.GetFullPath(args[0]));
            bool bResult = false;
            Thread worker = new Thread(() => bResult = ObjClassifier.StartRealTimeServer(ObjProfile, new List<DatabaseInfo> { ObjFSADBInfo }, new List<string> { ObjProfile.Dataset.Sharefolders[0].Server }, iProfileID));
            worker.Start();
            Console.WriteLine("Real-time classification of profile " + ObjProfile.Name + " started. Press Enter to stop.");

            Console.In.ReadLine();
            Console.WriteLine("Stopping (the loop ends after its current pass, at most a minute)...");
            ObjClassifier.StopRealTimeClassification();
            worker.Join();
            Console.WriteLine("Real-time classification ended: " + (bResult ? "OK" : ObjClassifier.ErrorString));
            return bResult ? 0 : 1;
        }
    }
}
