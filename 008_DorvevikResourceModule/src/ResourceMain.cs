using System.Collections.Generic;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    public class ResourceMain
    {
        /// <summary>
        /// Callers receive null rather than an empty list and need to check for it.
        /// </summary>
        public List<UserControl> SidePanes { get { return null; } }

        public ResourceMain()
        {
        }
    }
}
