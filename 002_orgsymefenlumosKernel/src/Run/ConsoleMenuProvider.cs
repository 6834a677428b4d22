using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LumosLIB.Kernel.Log;

namespace org.symefen.lumos.Kernel.Run {
/// <summary>
/// Provides console menu functions
/// </summary>
    public sealed class ConsoleMenuProvider
    {
        private HandleMenuDelegate delegateNormal;
        private readonly HandleMenuDelegate delegateMenu;
        private readonly List<IConsoleMenuProvider> menuProviders = new List<IConsoleMenuProvider>();
        /// <summary>
        /// Maps each session to the handler that receives its next input, so every session keeps
        /// its own menu state.
        /// </summary>
        private readonly Dictionary<string, HandleMenuDelegate> terminalSessions = new Dictionary<string, HandleMenuDelegate>();
        /// <summary>
        /// Index of the module chosen by each session, or -1 while no module is chosen.
        /// </summary>
        private readonly Dictionary<string, int> actualMenuIndex = new Dictionary<string, int>();

        /// <summary>
        /// Constructor
        /// </summary>
        public ConsoleMenuProvider()
        {
            delegateMenu = handleMenuInput;
        }

        /// <summary>
        /// Register a new console menu provider
        /// </summary>
        /// <param name="provider"></param>
        public void registerConsoleMenuProvider(IConsoleMenuProvider provider)
        {
            if (!menuProviders.Contains(provider))
            {
                var chosen = actualMenuIndex.Where(e => e.Value >= 0).ToDictionary(e => e.Key, e => menuProviders[e.Value]);
                menuProviders.Add(provider);
                // Sorts by SortIndex descending, then by MenuDescriptor ordinal, so the numbers
                // shown in the menu follow this order and shift when a provider is added.
                menuProviders.Sort((c, d) =>
                    {
                        int r = -c.SortIndex.CompareTo(d.SortIndex);
                        return r != 0
                            ? r
                            : string.Compare(c.MenuDescriptor, d.MenuDescriptor, StringComparison.Ordinal);
                    }
                );
                foreach (var e in chosen) actualMenuIndex[e.Key] = menuProviders.IndexOf(e.Value);
            }
        }
        /// <summary>
        /// Remove a console menu provider
        /// </summary>
        /// <param name="provider"></param>
        public void deregisterConsoleMenuProvider(IConsoleMenuProvider provider)
        {
            var chosen = actualMenuIndex.Where(e => e.Value >= 0).ToDictionary(e => e.Key, e => menuProviders[e.Value]);
            menuProviders.Remove(provider);
            foreach (var e in chosen) actualMenuIndex[e.Key] = menuProviders.IndexOf(e.Value);
        }

        /// <summary>
        /// A delegate declaring the normal console handling.
        /// </summary>
        /// <param name="delegateNormal"></param>
        public void setNormalDelegate(HandleMenuDelegate delegateNormal)
        {
            this.delegateNormal = delegateNormal;
        }

        /// <summary>
        /// Count of menu items
        /// </summary>
        public int MenuItemsCount
        {
            get { return menuProviders.Count; }
        }

        /// <summary>
        /// Executes a command comming from a terminal session
        /// </summary>
        /// <param name="inputParts">the first part is the complete cmd, followed by the arguments</param>
        /// <param name="sessionID">the sessionID (used for the menu)</param>
        /// <returns>the response for the console or NULL</returns>
        public string executeTerminalCommand(string[] inputParts, string sessionID)
        {
            // A new session starts in normal handling with no module chosen.
            if (!terminalSessions.ContainsKey(sessionID))
            {
                terminalSessions[sessionID] = delegateNormal;
                actualMenuIndex[sessionID] = -1;
            }

            string s = null;
            try
            {
                s = terminalSessions[sessionID](inputParts, sessionID);
            }
            catch (Exception r)
            {
                log.Debug(string.Empty, r);
                s = Environment.NewLine + "Ups. Something went wrong with this command." + Environment.NewLine +
                    Environment.NewLine;
            }

            // A null reply sends the session back to normal handling; if a module was chosen, it
            // is reset and an empty string is returned instead of null.
            if (s == null)
            {
                terminalSessions[sessionID] = delegateNormal;
                if (actualMenuIndex[sessionID] >= 0)
                {
                    actualMenuIndex[sessionID] = -1;
                    s = string.Empty;
                }
            }
            return s;
        }

        /// <summary>
        /// "Menu" called
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public string menuCalled(string[] parts, string sessionID)
        {
            // Puts the session into menu mode; with an argument, e.g. "menu 2", the selection is
            // handled at once.
            terminalSessions[sessionID] = delegateMenu;
            return parts.Length >= 2 ? terminalSessions[sessionID](parts.Skip(1).ToArray(), sessionID) : printMenu();
        }

        /// <summary>
        /// Gets the path for a specific session
        /// </summary>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        public string getMenuPwd(string sessionID)
        {
            if (actualMenuIndex.ContainsKey(sessionID))
            {
                int idx = actualMenuIndex[sessionID];
                // Reads the provider by the stored index, which is kept in step with the list
                // when providers are registered or deregistered.
                if (idx > -1) return menuProviders[idx].getPwd(sessionID);
            }
            return string.Empty;
        }

        /// <summary>
        /// Handle menu comming from any input
        /// </summary>
        /// <param name="parts"></param>
        /// <param name="sessionID"></param>
        /// <returns></returns>
        private string handleMenuInput(string[] parts, string sessionID)
        {
            try
            {
                // Accepts "3" or "3:" and turns the 1-based number into a list index.
                int idx = Convert.ToInt32(parts[0].Replace(":", "")) - 1;
                if (idx >= 0 && idx < menuProviders.Count)
                {
                    terminalSessions[sessionID] = menuProviders[idx].handleInput;
                    actualMenuIndex[sessionID] = idx;
                    if (parts.Length >= 2)
                    {
                        string[] pta = parts.Skip(1).ToArray();
                        try
                        {
                            return terminalSessions[sessionID](pta, sessionID);
                        }
                        catch (Exception r)
                        {
                            log.Debug(string.Empty, r);
                            return Environment.NewLine + "Ups. Something went wrong with this command." +
                                   Environment.NewLine + Environment.NewLine;
                        }
                    }
                    // Without further arguments the module is selected and its own menu is
                    // returned.
                    return menuProviders[idx].Menu;
                }
                // A number out of range prints the main menu again and leaves the session in menu
                // mode.
                return printMenu();
            }
            catch
            {
            }

            // Non-numeric input lands here; the null reply makes the caller return the session to
            // normal handling.
            return null;
        }

        /// <summary>
        /// Print the menu
        /// </summary>
        /// <returns></returns>
        private string printMenu()
        {
            StringBuilder sb = new StringBuilder((menuProviders.Count + 1) * 15).AppendLine();
            int pad = menuProviders.Count.ToString().Length;
            for (int i = 0; i < menuProviders.Count; i++)
            {
                int v = i + 1;
                sb.Append(v).Append(": ");
                // Pads the shorter numbers so the descriptors line up, e.g. with 12 entries "1: "
                // gets one extra space.
                if (v.ToString().Length < pad) sb.Append(string.Empty.PadRight(pad - v.ToString().Length, ' '));
                sb.AppendLine(menuProviders[i].MenuDescriptor);
            }
            return sb.AppendLine().ToString();
        }

        private static readonly ILumosLog log = LumosLogger.getInstance<ConsoleMenuProvider>();
    }
}
