/*
 * Splits the bar chart's points into two filtered views over the one Data collection: TopDataView
 * keeps points with an even Count and BottomDataView those with an odd Count. The views are built
 * after the base constructor, so they wrap the collection FillData created, which the timer then
 * edits in place. Each view's CollectionChanged goes to one handler, which raises a property
 * change for the view that fired.
 */
using System.ComponentModel;
using System.Windows.Data;

namespace Dorvevik.ResourceModule
{
    class AFPChartViewModel : BarChartViewModel
    {
        #region Fields
        ICollectionView topDataView;
        ICollectionView bottomDataView;
        #endregion

        private void DataView_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            ICollectionView dataView = (ICollectionView)sender;
            // Only these two views subscribe, so any sender that is not topDataView is taken to be
            // bottomDataView.
            if (dataView == topDataView)
            {
                OnPropertyChanged("TopDataView");
            }
            else
            {
                OnPropertyChanged("BottomDataView");
            }
        }

        public AFPChartViewModel()
            : base()
        {
            topDataView = new CollectionViewSource() { Source = Data }.View;
            topDataView.Filter = TopDataFilter;
            topDataView.CollectionChanged += DataView_CollectionChanged;

            bottomDataView = new CollectionViewSource() { Source = Data }.View;
            bottomDataView.Filter = BottomDataFilter;
            bottomDataView.CollectionChanged += DataView_CollectionChanged;
        }

        #region DataView Implementation

        public ICollectionView TopDataView
        {
            get { return topDataView; }
        }

        public ICollectionView BottomDataView
        {
            get { return bottomDataView; }
        }

        bool TopDataFilter(object item)
        {
            // A point past the device's current Values keeps the default Count 0, which is even,
            // so it shows in this top view.
            SystemLoadInfo loadInfo = (SystemLoadInfo)item;
            if ((loadInfo.Count % 2) == 0)
                return true;
            else
                return false;
        }

        bool BottomDataFilter(object item)
        {
            SystemLoadInfo loadInfo = (SystemLoadInfo)item;
            if ((loadInfo.Count % 2) != 0)
                return true;
            else
                return false;
        }

        #endregion
    }
}
