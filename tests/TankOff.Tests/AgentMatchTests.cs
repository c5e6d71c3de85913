using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using TankOff.Backend;
using Telsalin.Core.QA;
using UnityEngine;
using Xunit;
using Zalritor;
using Zalritor.AI;

namespace TankOff.Tests
{
    /// <summary>M19: the agent match (AgentMatchDirector, AgentTankDriver, AgentPerception, IntentBridge) against the intent broker.</summary>
    public class AgentMatchTests
    {
        /// <summary>A cheat's answer as the harness reads it (JSON).</summary>
        internal static JObject Cheat(string id) => JObject.FromObject(CheatHost.Current.Invoke(id));

        /// <summary>Temp/agent-match.json under the project folder, the director's config; gone with the test.</summary>
        internal sealed class AgentMatchConfig : System.IDisposable
        {
            readonly string _path = Path.GetFullPath(Path.Combine(Application.dataPath, "..", AgentMatchDirector.ConfigRelativePath));

            public AgentMatchConfig(object config)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                File.WriteAllText(_path, JObject.FromObject(config).ToString());
            }

            public void Dispose() => File.Delete(_path);
        }
    }
}
