using System;
using System.Collections.Generic;

namespace Dorvevik.Shared
{
    /// <summary>
    /// A back-end module the hardware monitor hosts. The maps give, per model Udid, the action that writes a model
    /// sent back by the UI (null for a read-only model).
    /// </summary>
    public interface IPlugin
    {
        void SetMessageHandler(MessageHandler handler);
        void SetAppDataPath(string path);
        Dictionary<Guid, Action<Model>> InitModule();
        Dictionary<Guid, Action<Model>> UpdateModule();
        void DisposeModule();
    }
}
