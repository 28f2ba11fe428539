/*
 * Describes a pluggable module: its name, version, main and side WPF panes, and an Init step.
 */
using System.Collections.Generic;
using System.Windows.Controls;

namespace Dorvevik.Shared.UI
{
    public interface IModule
    {
        string Name { get; }
        string Version { get; }
        List<UserControl> MainPanes { get; }
        List<UserControl> SidePanes { get; }
        void Init();
    }
}
