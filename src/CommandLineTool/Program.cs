using System.IO.Pipes;
using System.Security.Principal;
using TalroVio.CLI;
using DordeLix.IPC;
using WinClientCommon;

namespace CommandLineTool {
    class Program {
        static void Main(string[] args) {
            SecurityProtocolUtils.AddTls12Support();
            TalroVio.CLI.CommandLineTool<IWDWinClientIPCService>.Execute(args);
        }
    }
}
