/*
 * Carries a command name from AppContext's EVENT_ constants and a payload whose type depends on
 * the command and may be null.
 */
using System;

namespace Mirorel.KC501.Studio
{
    public class CommandEventArgs:EventArgs
    {
        public string CommandName { get; private set; }
        public object CommandData { get; private set; }
        public CommandEventArgs(string name,object data)
        {
            CommandName = name;
            CommandData = data;
        }
    }
}
