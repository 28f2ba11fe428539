using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

namespace Dorvevik.OptionsModule
{
    /// <summary>
    /// Module entry: one main pane, the options host with its five pages. Init must run after
    /// SharedUIMain.Inst.Init(), because every page view model reads CommonVM in its constructor.
    /// </summary>
    public class OptionsMain : IModule
    {
        private readonly List<UserControl> mainPanes = new List<UserControl>();
        private readonly List<UserControl> sidePanes = new List<UserControl>();

        public string Name { get { return "Options"; } }

        public string Version { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }

        public List<UserControl> MainPanes { get { return mainPanes; } }

        /// <summary>
        /// Empty, not null: this module has no side pane.
        /// </summary>
        public List<UserControl> SidePanes { get { return sidePanes; } }

        /// <summary>
        /// Builds the options view once; calling it again keeps the same pane.
        /// </summary>
        public void Init()
        {
            if (mainPanes.Count == 0)
            {
                mainPanes.Add(new OptionsView());
            }
        }
    }
}
