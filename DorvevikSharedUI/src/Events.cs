using Dorvevik.Backend;
using System;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Event sent from device page to tell MainWindow that it needs to open.
    /// </summary>
    public class OpenConfigEvent
    {
        /// <summary>
        /// Handlers match the exact event class, so a subclass of any event here reaches none of
        /// them.
        /// </summary>
        public bool IsOpen { get; set; }
        public bool ToggleOpenClose { get; set; }
        public bool IsCustom { get; set; }
        public Guid DeviceID { get; set; }
        /// <summary>
        /// CustomContent is a WPF Control, so it must be built on the interface thread, which is
        /// also where handlers run.
        /// </summary>
        public Control CustomContent { get; set; }
    }

    /// <summary>
    /// Event sent from UI to backend to tell data has changed.
    /// </summary>
    public class UpdateDataBEEvent
    {
        /// <summary>
        /// This class and UpdateDataUIEvent carry the same Model, and the class chosen alone
        /// decides which side's handlers receive it.
        /// </summary>
        public Model Data { get; set; }
    }

    public class UpdateDataUIEvent
    {
        public Model Data { get; set; }
    }

    /// <summary>
    /// Event sent from backend to UI to tell module has changed.
    /// </summary>
    public class UpdateModuleEvent
    {
        public Guid DeviceID { get; set; }
        public Type Type { get; set; }
        public bool IsReload { get; set; }
    }

    /// <summary>
    /// Event sent from backend to UI to tell that graphs should update.
    /// </summary>
    public class UpdateGraphEvent
    {
        /// <summary>
        /// Same fields as UpdateModuleEvent, but routing by class keeps graph and module handlers
        /// apart.
        /// </summary>
        public Guid DeviceID { get; set; }
        public Type Type { get; set; }
    }

    /// <summary>
    /// Event sent in app to tell devices to program to change temp units.
    /// </summary>
    public class TempConvertEvent
    {
        /// <summary>
        /// Handlers in every device receive this together, so all pages switch units at the same
        /// time.
        /// </summary>
        public bool IsCelsius { get; set; }
    }

    /// <summary>
    /// Event sent from settings menu to main window to tell it to change a skin.
    /// </summary>
    public class ChangeSkinsEvent
    {
        public string Path { get; set; }
    }

    /// <summary>
    /// Event sent from settings menu to main window to tell it to change a profile.
    /// </summary>
    public class ChangeProfileEvent
    {
        public bool Path { get; set; }
    }

    /// <summary>
    /// Event sent from H2O page to device to tell it to change the device skin.
    /// </summary>
    public class ChangeImageEvent
    {
        public string ImagePath { get; set; }
    }

    /// <summary>
    /// Event sent from H2O page to device to tell it to change font color.
    /// </summary>
    public class ChangeFontEvent
    {
        public System.Windows.Media.Color FontColor { get; set; }
    }

    /// <summary>
    /// Event sent from H2O page to device to tell it to change device skin sizes.
    /// </summary>
    public class ChangeSizeEvent
    {
        /// <summary>
        /// Container and content sizes travel in one event so handlers can apply both at once.
        /// </summary>
        public System.Windows.Size NewContainerSize { get; set; }
        public System.Windows.Size NewContentSize { get; set; }
    }

    /// <summary>
    /// Event sent from any UI to tell all UIs to close.
    /// </summary>
    public class CloseAppEvent
    {
        public bool IsClose { get; set; }
    }

    /// <summary>
    /// Event sent from groups button in main UI to tell it to open a new group popup.
    /// </summary>
    public class NewGroupEvent
    {
        public bool IsNew { get; set; }
    }
}
