/*
 * Stand-in for Windows PowerShell with the Exchange 2010 management snap-in, a Windows host
 * program that does not exist for .NET Framework under Mono. It holds only the members that
 * Form1 calls. Invoke carries out the *-TransportAgent cmdlets on a text file of transport
 * agents, one a line in priority order as "Identity<TAB>Enabled". The environment variable
 * TRANSPORT_AGENTS_FILE gives its path; else it is TransportAgents.txt beside this assembly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Text;

namespace System.Management.Automation.Runspaces
{
    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message) { }
    }

    public class InitialSessionState
    {
        internal readonly List<string> SnapIns = new List<string>();

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>
        /// Only the Exchange 2010 snap-in stands here; any other name is not installed.
        /// </summary>
        public void ImportPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (!string.Equals(name, "Microsoft.Exchange.Management.PowerShell.E2010", StringComparison.OrdinalIgnoreCase))
            {
                throw new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
            }
            SnapIns.Add(name);
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState);
        }
    }

    public class Runspace : IDisposable
    {
        internal readonly InitialSessionState SessionState;
        internal bool IsOpen;

        internal Runspace(InitialSessionState initialSessionState)
        {
            SessionState = initialSessionState;
        }

        public void Open() { IsOpen = true; }
        public void Close() { IsOpen = false; }
        public void Dispose() { Close(); }
    }
}

namespace System.Management.Automation
{
    public class PSMemberInfo
    {
        public object Value { get; internal set; }
    }

    public class PSObject
    {
        public Dictionary<string, PSMemberInfo> Members { get; } = new Dictionary<string, PSMemberInfo>();

        internal PSObject Add(string name, object value)
        {
            Members[name] = new PSMemberInfo { Value = value };
            return this;
        }
    }

    public class PowerShell : IDisposable
    {
        private string command = "";

        public Runspace Runspace { get; set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            // Unlike PowerShell, where AddCommand appends one command named by the whole string
            // and arguments come separately, this stub replaces any earlier command. It also takes
            // arguments from the string, which Invoke splits into words.
            command = cmdlet;
            return this;
        }

        public PowerShell AddScript(string script)
        {
            // AddScript also replaces the earlier command here rather than adding to the pipeline,
            // and the script is read as a single command line.
            command = script;
            return this;
        }

        public void Dispose() { }

        /// <summary>
        /// Runs the one command line; anything it cannot carry out throws, as a terminating error.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            // In this stub a PowerShell with no runspace throws. PowerShell itself would create a
            // runspace of its own for the call.
            if (Runspace == null || !Runspace.IsOpen)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            List<string> words = SplitWords(command);
            string cmdlet = words.Count > 0 ? words[0] : "";
            int slash = cmdlet.IndexOf('\\');
            if (slash >= 0 && !Runspace.SessionState.SnapIns.Exists(s => string.Equals(s, cmdlet.Substring(0, slash), StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException("The term '" + cmdlet + "' is not recognized as the name of a cmdlet.");
            }
            cmdlet = cmdlet.Substring(slash + 1);

            // "-Name value" and "-Name:value" both give a parameter; a switch alone gets "".
            Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < words.Count; i++)
            {
                string name = words[i].TrimStart('-');
                int colon = name.IndexOf(':');
                if (colon >= 0)
                {
                    args[name.Substring(0, colon)] = name.Substring(colon + 1);
                }
                else if (i + 1 < words.Count && !words[i + 1].StartsWith("-"))
                {
                    args[name] = words[++i];
                }
                else
                {
                    args[name] = "";
                }
            }

            string file = Environment.GetEnvironmentVariable("TRANSPORT_AGENTS_FILE");
            if (string.IsNullOrEmpty(file))
            {
                file = Path.Combine(Path.GetDirectoryName(typeof(PowerShell).Assembly.Location), "TransportAgents.txt");
            }
            List<KeyValuePair<string, bool>> agents = new List<KeyValuePair<string, bool>>();
            foreach (string line in File.ReadAllLines(file))
            {
                string[] fields = line.Split('\t');
                if (fields.Length == 2)
                {
                    agents.Add(new KeyValuePair<string, bool>(fields[0], bool.Parse(fields[1])));
                }
            }

            Collection<PSObject> result = new Collection<PSObject>();
            string identity;
            args.TryGetValue("Identity", out identity);
            int index = agents.FindIndex(a => string.Equals(a.Key, identity, StringComparison.OrdinalIgnoreCase));
            switch (cmdlet.ToLowerInvariant())
            {
                case "get-transportagent":
                    for (int i = 0; i < agents.Count; i++)
                    {
                        result.Add(new PSObject().Add("Identity", agents[i].Key).Add("Enabled", agents[i].Value).Add("Priority", i + 1));
                    }
                    return result;
                case "install-transportagent":
                    string name;
                    if (!args.TryGetValue("Name", out name) || !args.ContainsKey("TransportAgentFactory") || !args.ContainsKey("AssemblyPath"))
                    {
                        throw new ArgumentException("Install-TransportAgent needs -Name, -TransportAgentFactory and -AssemblyPath.");
                    }
                    if (agents.Exists(a => string.Equals(a.Key, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new InvalidOperationException("Transport agent '" + name + "' is already installed.");
                    }
                    agents.Add(new KeyValuePair<string, bool>(name, false));
                    break;
                case "uninstall-transportagent":
                case "enable-transportagent":
                case "disable-transportagent":
                case "set-transportagent":
                    if (index < 0)
                    {
                        throw new InvalidOperationException("Transport agent '" + identity + "' is not found.");
                    }
                    KeyValuePair<string, bool> agent = agents[index];
                    agents.RemoveAt(index);
                    if (cmdlet.StartsWith("Set", StringComparison.OrdinalIgnoreCase))
                    {
                        string priority;
                        int newIndex = index;
                        if (args.TryGetValue("Priority", out priority))
                        {
                            if (!int.TryParse(priority, out newIndex) || newIndex < 1 || newIndex > agents.Count + 1)
                            {
                                throw new ArgumentOutOfRangeException("Priority", "The priority must be between 1 and " + (agents.Count + 1) + ".");
                            }
                            newIndex--;
                        }
                        agents.Insert(newIndex, agent);
                    }
                    else if (!cmdlet.StartsWith("Un", StringComparison.OrdinalIgnoreCase))
                    {
                        agents.Insert(index, new KeyValuePair<string, bool>(agent.Key, cmdlet.StartsWith("En", StringComparison.OrdinalIgnoreCase)));
                    }
                    break;
                default:
                    // An unknown cmdlet throws InvalidOperationException here. PowerShell raises
                    // CommandNotFoundException, which does not derive from it.
                    throw new InvalidOperationException("The term '" + cmdlet + "' is not recognized as the name of a cmdlet.");
            }

            StringBuilder text = new StringBuilder();
            foreach (KeyValuePair<string, bool> a in agents)
            {
                text.Append(a.Key).Append('\t').Append(a.Value).Append('\n');
            }
            File.WriteAllText(file, text.ToString());
            return result;
        }

        /// <summary>
        /// Splits a command line into words; double quotes group a word and a backtick escapes
        /// the character after it.
        /// </summary>
        private static List<string> SplitWords(string line)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '`' && i + 1 < line.Length)
                {
                    c = line[++i];
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                    continue;
                }
                else if (c == ' ' && !quoted)
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                    }
                    word = null;
                    continue;
                }
                (word = word ?? new StringBuilder()).Append(c);
            }
            if (word != null)
            {
                words.Add(word.ToString());
            }
            return words;
        }
    }
}
