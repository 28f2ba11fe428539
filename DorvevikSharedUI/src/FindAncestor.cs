using System.Windows;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Collection of helper functions used to make WPF more productive and help simplify code.
    /// </summary>
    public static class FindAncestor
    {
        /// <summary>
        /// An UI specific implementation of FindName. Will search up the visual tree for the
        /// first DependencyObject that matches the parent type and return it.
        /// </summary>
        /// <param name="child">Originating child.</param>
        /// <returns>The first parent item that matches the submitted type parameter.
        /// If not matching item can be found, a null reference is being returned.</returns>
        public static T TryFindParent<T>(this DependencyObject child)
          where T : DependencyObject
        {
            //get parent item
            DependencyObject parentObject = child.GetParentObject();

            //we've reached the end of the tree
            if (parentObject == null) return null;

            //check if the parent matches the type we're looking for
            T parent = parentObject as T;
            // Recurses once per tree level, starting at the parent, so the child itself is never
            // returned.
            if (parent != null) return parent;
            else return parentObject.TryFindParent<T>();
        }

        /// <summary>
        /// This method is an alternative to WPF's
        /// <see cref="VisualTreeHelper.GetParent"/> method, which also
        /// supports content elements. Do note, that for content element,
        /// this method falls back to the logical tree of the element.
        /// </summary>
        /// <param name="child">The item to be processed.</param>
        /// <returns>The submitted item's parent, if available. Otherwise null.</returns>
        public static DependencyObject GetParentObject(this DependencyObject child)
        {
            // A null child yields null, which lets TryFindParent stop cleanly at the root.
            if (child == null) return null;

            //handle content elements separately
            ContentElement contentElement = child as ContentElement;
            // A ContentElement is not a Visual, and VisualTreeHelper.GetParent throws for it, so
            // it is handled before the fallback.
            if (contentElement != null)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null) return parent;

                FrameworkContentElement fce = contentElement as FrameworkContentElement;
                // A plain ContentElement without a content parent gives null here.
                return fce != null ? fce.Parent : null;
            }

            //handle others items
            FrameworkElement frameworkElement = child as FrameworkElement;
            if (frameworkElement != null)
            {
                // The logical parent is preferred. Elements without one, such as template parts,
                // fall through to the visual parent.
                DependencyObject parent = frameworkElement.Parent;
                if (parent != null) return parent;
            }

            //fallback to the VisualTreeHelper
            return VisualTreeHelper.GetParent(child);
        }
    }
}
