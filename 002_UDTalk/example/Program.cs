// The library's example: finds rooms, joins the one named on the command line (else the first
// found), prints what the room sends and sends each line typed on stdin as a finished utterance.
using System;
using System.Linq;
using System.Threading;
using UDTalk;

namespace UDTalkExample
{
    static class Program
    {
        static void Main(string[] args)
        {
            string wanted = args.Length > 0 ? args[0] : null;
            int joining = 0;
            var main = new MainObjWrap();
            main.OnRoomListChanged += (browseData, isJoin) =>
            {
                Console.WriteLine("{0}: {1}", isJoin ? "found" : "lost", browseData.Name);
                if (isJoin && (wanted == null || browseData.Name == wanted) && Interlocked.Exchange(ref joining, 1) == 0)
                {
                    main.JoinRoom(browseData);
                }
            };
            main.ModuleInit();

            while (main.roomSession.Count == 0)
            {
                Thread.Sleep(100);
            }
            var room = main.roomSession.Values.First();
            room.OnRecieve += command =>
            {
                Func<string, string> text = key => command.ContainsKey(key) ? Convert.ToString(command[key]) : "";
                Console.WriteLine("{0}\t{1}\t{2}", text("phase"), command.ContainsKey("name") ? text("name") : text("uniqueIdentifier"), text("text"));
            };
            Console.WriteLine("joined {0}:{1}", room.IP, room.Port);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                room.UtteranceTextChanged(line + "\r\n");
            }
            main.roomTalk_Destory();
            main.ModuleFinish();
        }
    }
}
