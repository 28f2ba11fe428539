using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.DragDrop;
using Telerik.Windows.DragDrop;
using Dorvevik.Shared.UI;
using Dorvevik.GraphModule;
using Dorvevik.GroupsModule;
using Dorvevik.OptionsModule;
using Dorvevik.ResourceModule;

using DragEventArgs = Telerik.Windows.DragDrop.DragEventArgs;

namespace Dorvevik
{
    /// <summary>
    /// Interaction logic for DorvevikMain.xaml
    /// </summary>
    public partial class DorvevikMain : Window, IHandle<OpenConfigEvent>, IHandle<ChangeSkinsEvent>, IHandle<ChangeFontEvent>, IHandle<CloseAppEvent>
    {
       
        bool isExit;

        /// <summary>
        /// Side of a cell of the System pane's grid: a new tile takes a free cell, and a dropped
        /// tile is rounded to the grid when SnapToGrid is on.
        /// </summary>
        const double TileStep = 100;

        public DorvevikMain()
        {
            StyleManager.ApplicationTheme = new Expression_DarkTheme();
            InitializeComponent();
            SharedUIMain.EventAggr.Subscribe(this);
            DataContext = SharedUIMain.Inst.CommonVM;
            LoadModules();
            DragDropManager.AddDragInitializeHandler(deviceTiles, OnTileDragInitialize);
            DragDropManager.AddDropHandler(deviceTiles, OnTileDrop);
            deviceTiles.Loaded += PlaceNewTiles;
            SharedUIMain.Inst.CommonVM.CanvasDeviceList.CollectionChanged += PlaceNewTiles;
        }
        #region Internal-Method
        internal void ApplySkin(string skinDictPath)
        {
            ApplySkin(new Uri(skinDictPath, UriKind.Relative));
        }
        #endregion
        #region Private-Method
        /// <summary>
        /// Creates each module and lets it build its views (after SharedUIMain.Init): the main panes
        /// become tabs in mDockPane after the System pane, and the Resource module's side panes
        /// (AFP, CPU, Config, in that order) fill afpPane, cpuPane and configPane.
        /// </summary>
        void LoadModules()
        {
            CommonViewModel commonVM = SharedUIMain.Inst.CommonVM;
            IModule[] modules = { new GroupsMain(), new GraphMain(), new ResourceMain(), new OptionsMain() };
            string[] headers = { commonVM.strGroups, commonVM.strGraph, commonVM.strPower, commonVM.strOptions };
            for (int i = 0; i < modules.Length; i++)
            {
                modules[i].Init();
                mDockPane.Items.Insert(i + 1, new RadPane { Header = headers[i], Content = modules[i].MainPanes[0] });
            }
            afpPane.Content = modules[2].SidePanes[0];
            cpuPane.Content = modules[2].SidePanes[1];
            configPane.Content = modules[2].SidePanes[2];
        }
        /// <summary>
        /// The payload holds the tile's view model and the pointer's place on the pane when the
        /// drag starts, which the drop measures the move against.
        /// </summary>
        void OnTileDragInitialize(object sender, DragInitializeEventArgs e)
        {
            var tile = (ContentPresenter)deviceTiles.ContainerFromElement((DependencyObject)e.OriginalSource);
            var payload = DragDropPayloadManager.GeneratePayload(null);
            payload.SetData("DragData", tile.Content);
            payload.SetData("DragStart", Mouse.GetPosition(deviceTiles));
            e.AllowedEffects = DragDropEffects.Move;
            e.Data = payload;
        }
        /// <summary>
        /// Moves the dropped tile as far as the pointer moved, rounded to the grid when SnapToGrid
        /// is on; a drop that did not start on a tile is ignored.
        /// </summary>
        void OnTileDrop(object sender, DragEventArgs e)
        {
            var data = (DataObject)e.Data;
            if (!(data.GetData("DragStart") is Point start))
                return;
            var device = (DeviceViewModel)data.GetData("DragData");
            Vector moved = e.GetPosition(deviceTiles) - start;
            double left = device.Left + moved.X, top = device.Top + moved.Y;
            if (SharedUIMain.Inst.CommonVM.SnapToGrid)
            {
                left = Math.Round(left / TileStep) * TileStep;
                top = Math.Round(top / TileStep) * TileStep;
            }
            MoveTile(device, left, top);
        }
        /// <summary>
        /// Gives each tile that has no place yet (Left and Top 0) the first cell, row by row across
        /// the pane, that no other tile covers; an unplaced tile later in the list does not count,
        /// as it is placed after this one. Runs when the pane is loaded and when tiles are added
        /// while it is, as the rows need the pane's width.
        /// </summary>
        void PlaceNewTiles(object sender, EventArgs e)
        {
            if (!deviceTiles.IsLoaded)
                return;
            var tiles = SharedUIMain.Inst.CommonVM.CanvasDeviceList;
            int columns = Math.Max(1, (int)(deviceTiles.ActualWidth / TileStep));
            foreach (DeviceViewModel tile in tiles.Where(t => t.Left == 0 && t.Top == 0).ToList())
            {
                for (int cell = 0; ; cell++)
                {
                    double left = cell % columns * TileStep, top = cell / columns * TileStep;
                    if (!tiles.Any(t => t != tile && Math.Abs(t.Left - left) < TileStep && Math.Abs(t.Top - top) < TileStep
                        && (t.Left != 0 || t.Top != 0 || tiles.IndexOf(t) < tiles.IndexOf(tile))))
                    {
                        MoveTile(tile, left, top);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// The Left/Top setters announce nothing during a drag, so the place is announced again
        /// once written.
        /// </summary>
        static void MoveTile(DeviceViewModel tile, double left, double top)
        {
            tile.Left = left;
            tile.Top = top;
            tile.RefreshPosition();
        }
        void ApplySkin(Uri skinDictionaryUri)
        {
            this.Resources["ForegroundBrush"] = null;

            ///-  Load the specified dictionary.
            ResourceDictionary loadedSkinDictionary = Application.LoadComponent(skinDictionaryUri) as ResourceDictionary;

            System.Collections.ObjectModel.Collection<ResourceDictionary> mergedDictionaries = this.Resources.MergedDictionaries;

            ///-  If we have already applied at least one skin before, then clear all these dictionaries, in 
            ///non-shared way ('mergedDictionaries' is InstanceMember of MergedDictionaries of ANY FrameworkElement 'target').
            if (mergedDictionaries.Count > 0)
            {
                mergedDictionaries.Clear();
            }

            ///-  Add the loaded resource dictionary in the previously fetched Collection.
            mergedDictionaries.Add(loadedSkinDictionary);
        }
        void ConfirmProfileSave()
        {
            DialogParameters dialogParameters = new DialogParameters();
            dialogParameters.Content = "Would you like to save changes to the current profile?";
            dialogParameters.Header = "ElmetecLINK 2";
            dialogParameters.Closed = OnProfileDialogClosed;
            dialogParameters.OkButtonContent = "Yes";
            dialogParameters.CancelButtonContent = "No";
            dialogParameters.ContentStyle = this.Resources["RadConfirmStyle1"] as Style;
            dialogParameters.Owner = this;
            RadWindow.Confirm(dialogParameters);
        }
        void SaveProfile()
        {                        
            if (SharedUIMain.Inst.CommonVM.CurrentProfile == null)
            {
                DialogParameters parameters = new DialogParameters();
                parameters.Content = "Please enter a name for the profile";
                parameters.Header = "ElmetecLINK 2";
                parameters.Closed = OnNewProfile;
                parameters.Owner = this;
                RadWindow.Prompt(parameters);
                return;
            }

            //else
            SharedUIMain.Inst.ProfileManager.Save(null);

            DialogParameters autoParameter = new DialogParameters();
            autoParameter.Content = "Profile Saved Successfully!";
            autoParameter.Header = "ElmetecLINK 2";
            autoParameter.Owner = this;
            RadWindow.Alert(autoParameter);

            
        }
        #endregion



        void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SmartDispatcher.isExiting = true;

            if (!isExit)
                ConfirmProfileSave();

            if (!isExit)
            {
                e.Cancel = true;
                SmartDispatcher.isExiting = false;
            }
        }
        void Window_Closed(object sender, EventArgs e)
        {
            SharedUIMain.Inst.StopThreads();
            Application.Current.Shutdown();
        }
        void TaskbarRadWindow_PreviewClosed(object sender, WindowPreviewClosedEventArgs e)
        {
            ConfirmProfileSave();

            if (!isExit)
            {
                e.Cancel = true;                
            }
        }
        void TaskbarRadWindow_Closed(object sender, WindowClosedEventArgs e)
        {
            SharedUIMain.Inst.StopThreads();
            Application.Current.Shutdown();
        }
        void btnProfileSave_Click(object sender, RoutedEventArgs e)
        {                  
            SaveProfile();
        }

        void btnTrayExit_Click(object sender, RadRoutedEventArgs e)
        {
            Close();
        }

        void OnProfileDialogClosed(object sender, WindowClosedEventArgs e)
        {
            if (e.DialogResult == true)
            {
                if (SharedUIMain.Inst.CommonVM.WinState == WindowState.Minimized)
                    SharedUIMain.Inst.CommonVM.WinState = WindowState.Normal;

                SaveProfile();
                isExit = true;
            }
            else if (e.DialogResult == false)
            {                
                isExit = true;
            }
            else
            {
                isExit = false;
            }
            // The answer may come after Window_Closing has cancelled the close: close again.
            if (isExit && !SmartDispatcher.isExiting)
                Close();
        }
        void OnNewProfile(object sender, WindowClosedEventArgs e)
        {
            if (e.DialogResult == true)
            {
                SharedUIMain.Inst.ProfileManager.Save(e.PromptResult + ".xml");

                DialogParameters autoParameter = new DialogParameters();
                autoParameter.Content = "Profile Saved Successfully!";
                autoParameter.Header = "ElmetecLINK 2";
                autoParameter.Owner = this;
                RadWindow.Alert(autoParameter);
                                
            }
            
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                ShowInTaskbar = false;                
            }
            else
            {
                ShowInTaskbar = true;
            }
        }

        #region Event_Methods

        private void TaskbarIcon_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
            }
        }

        /// <summary>
        /// Handles the OpenConfigEvent.
        /// </summary>
        /// <param name="message">OpenConfigEvent.</param>
        public void Handle(OpenConfigEvent message)
        {
            ///-  Responding to the Open Config Event.
            ///-     Setting the Active Pane to the ConfigPane in case the current WindowState is not "minimized".
            if (message.IsOpen && this.WindowState != WindowState.Minimized)
            {
                mainDock.ActivePane = configPane;
            }
        }

        public void Handle(ChangeSkinsEvent message)
        {
            ApplySkin(message.Path);
            ApplyFontColor(SharedUIMain.Inst.CommonVM.FontColor);
        }

        public void Handle(ChangeFontEvent message)
        {
            ApplyFontColor(message.FontColor);
        }

        public void Handle(CloseAppEvent message)
        {
            if (message.IsClose)
                this.Close();
        }
        private void btnTrayProfile_Click(object sender, RadRoutedEventArgs e)
        {
            //set the model's currentProfile
            var menuItem = (RadMenuItem)sender;
            var profile = (ProfilesViewModel)menuItem.DataContext;
            if(profile != null)
            {
                SharedUIMain.Inst.CommonVM.CurrentProfile = profile;
            }
        }
       
        #endregion Event_Methods
        /// <summary>
        /// Change the font colour of the UI
        /// </summary>
        /// <param name="color"></param>
        internal void ApplyFontColor(System.Windows.Media.Color color)
        {
            SolidColorBrush brush = new SolidColorBrush();
            brush.Color = System.Windows.Media.Color.FromRgb(
                color.R, color.G, color.B);
            Resources["ForegroundBrush"] = brush;
        }
    }

    #region Designer-Preview-Helper
    public class TaskbarRadWindow : RadWindow
    {
        Window window;

        public TaskbarRadWindow()
        {
            this.Closed += new EventHandler<WindowClosedEventArgs>(TaskbarRadWindow_Closed);
            this.Loaded += new RoutedEventHandler(TaskbarRadWindow_Opened);
            this.WindowStateChanged += new EventHandler(TaskbarRadWindow_WindowStateChanged);
        }

        void TaskbarRadWindow_Closed(object sender, WindowClosedEventArgs e)
        {
            if (window != null)
            {
                window.StateChanged -= window_StateChanged;
            }
        }

        void TaskbarRadWindow_Opened(object sender, RoutedEventArgs e)
        {
            window = this.ParentOfType<Window>();

            if (window != null)
            {
                window.ShowInTaskbar = true;
                window.Title = Header.ToString();

                window.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Dorvevik;component/Images/HS1app_32x32.ico", UriKind.RelativeOrAbsolute));

                window.StateChanged += new EventHandler(window_StateChanged);
            }

        }

        void window_StateChanged(object sender, EventArgs e)
        {
            this.WindowState = window.WindowState;
        }

        void TaskbarRadWindow_WindowStateChanged(object sender, EventArgs e)
        {
            if (window != null)
                window.WindowState = this.WindowState;
        }
    }
    #endregion

    #region addition Env

    public static class AppHelper
    {
        internal static bool HasPreviousInstance(string processName)
        {
            var matchingProcs = System.Diagnostics.Process.GetProcessesByName(processName);

            if (matchingProcs.Length > 1) return true; else return false;
        }
    }

    #endregion

    public class DorvevikMainViewModel : BaseViewModel
    {

    }

    public class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            string Base64EncodedData = ""; 
            byte[] binData = System.Convert.FromBase64String(Base64EncodedData);
            string property = System.Text.Encoding.UTF8.GetString(binData);
            Application.Current.Resources[property] = AppDomain.CurrentDomain.FriendlyName;

            RadDragAndDropManager.ExecutionMode = DragExecutionMode.Compatibility;
            // A handled ToolTipOpening keeps the tool-tip shut, so every tool-tip follows Options' "Show tool-tips".
            EventManager.RegisterClassHandler(typeof(FrameworkElement), ToolTipService.ToolTipOpeningEvent, new ToolTipEventHandler((s, args) => args.Handled = !SharedUIMain.Inst.CommonVM.ShowToolTips));

            base.OnStartup(e);

            #region Startup-Env
            SharedUIMain sharedUIMain = SharedUIMain.Inst;
            sharedUIMain.Init();
            if (sharedUIMain.CommonVM.StartMinimized)//set startup window state to minimized if settings
            {
                sharedUIMain.CommonVM.WinState = WindowState.Minimized;
            }
            SharedUIMain.IsInit = true;
            #endregion

            DorvevikMain mainWindow = new DorvevikMain();

            /// Setup UI Attributes for that.
            mainWindow.Height = sharedUIMain.CommonVM.WinHeight;
            mainWindow.Width = sharedUIMain.CommonVM.WinWidth;
            mainWindow.WindowState = sharedUIMain.CommonVM.WinState;
            mainWindow.ApplySkin(sharedUIMain.CommonVM.SkinPath ?? @"..\Skins\ElmetecLight.xaml");
            mainWindow.ApplyFontColor(sharedUIMain.CommonVM.FontColor);

            mainWindow.Show();

            #region Startup-Env
            SharedUIMain.IsInit = false;
            #endregion
        }

        //process command line args
        public void ProcessArguments(string[] args)
        {
        }
    }
}
