#region Using Directives

using System.Windows;
using Dorvevik.Shared.UI;

#endregion

namespace Dorvevik.GraphModule
{
    /// <summary>
    /// Module entry type; it holds no state and its constructor does nothing.
    /// </summary>
    public class GraphMain
    {
        #region Constructors

        public GraphMain()
        {
        }

        #endregion
    }
}
