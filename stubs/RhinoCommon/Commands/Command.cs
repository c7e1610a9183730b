// Stand-in for RhinoCommon's Rhino.Commands: commands registered by English name and run as Rhino's command line runs them, with EndCommand raised after each.
using Rhino.UI;

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }

    public enum RunMode { Interactive, Scripted }

    public partial class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string englishName, Result result)
        {
            CommandEnglishName = englishName;
            CommandResult = result;
        }

        public string CommandEnglishName { get; }

        public Result CommandResult { get; }
    }

    public abstract partial class Command
    {
        private static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static event EventHandler<CommandEventArgs> EndCommand;

        internal static void Register(Command command) => Registered[command.EnglishName] = command;

        internal static void UnregisterAll() => Registered.Clear();

        private const string WindowLayout = "WindowLayout";

        /// <summary>
        /// Runs a command by its English name, as typed on Rhino's command line ("_" and "-" prefixes allowed),
        /// on the active document. WindowLayout restores the default layout: the sidebar with Layers and Object Properties.
        /// </summary>
        public static Result RunByEnglishName(string name, RunMode mode = RunMode.Interactive)
        {
            string englishName = (name ?? string.Empty).Trim().TrimStart('_', '-');
            Result result;
            if (string.Equals(englishName, WindowLayout, StringComparison.OrdinalIgnoreCase))
            {
                Panels.RestoreDefaultLayout();
                result = Result.Success;
            }
            else if (Registered.TryGetValue(englishName, out Command command))
            {
                englishName = command.EnglishName;
                try
                {
                    result = command.RunCommand(RhinoDoc.ActiveDoc, mode);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"{englishName} failed: {ex.Message}");
                    result = Result.Failure;
                }
            }
            else
            {
                RhinoApp.WriteLine($"Unknown command: {englishName}");
                return Result.Failure;
            }

            EndCommand?.Invoke(null, new CommandEventArgs(englishName, result));
            return result;
        }
    }
}
