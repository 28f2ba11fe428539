using System;
using System.Collections.Generic;

namespace Dorvevik.Shared
{
    /// <summary>
    /// The process-wide table of controller sources (temperature and load devices) of every plug-in, and of which
    /// controller each fan follows. The links are kept in Config so they outlive a restart.
    /// </summary>
    public static class TempMap
    {
        const string LinksKey = "TempMap.Links";
        static readonly Dictionary<Guid, Model> sources = new Dictionary<Guid, Model>();

        public static void Add(Model model)
        {
            lock (sources)
                sources[model.Udid] = model;
        }

        /// <summary>Sets a source's reading; a change marks it for publishing.</summary>
        public static void Update(Model model, double value)
        {
            lock (sources)
            {
                if (model.Value == null || (double)model.Value != value)
                    model.UpToDate = false;
                model.Value = value;
            }
        }

        public static void Update(Guid udid, double value)
        {
            Model model = Get(udid);
            if (model != null)
                Update(model, value);
        }

        public static Model Get(Guid udid)
        {
            Model model;
            lock (sources)
                return sources.TryGetValue(udid, out model) ? model : null;
        }

        /// <summary>The controller the device follows, or Guid.Empty.</summary>
        public static Guid GetDevice(Guid device)
        {
            Guid controller;
            lock (sources)
                return Links.TryGetValue(device, out controller) ? controller : Guid.Empty;
        }

        public static void SetDevice(Guid device, Guid controller)
        {
            lock (sources)
            {
                var links = new Dictionary<Guid, Guid>(Links);
                links[device] = controller;
                Config.Set(LinksKey, links);
            }
        }

        static Dictionary<Guid, Guid> Links
        {
            get { return Config.Get(LinksKey, new Dictionary<Guid, Guid>()); }
        }
    }
}
