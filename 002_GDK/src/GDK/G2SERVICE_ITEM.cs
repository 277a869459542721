/*
 * A callback that collects service and site GUID pairs into a managed list. The caller must pass,
 * as param, GCHandle.ToIntPtr of a handle whose target is a List<G2SERVICE_ITEM>. Any other target
 * type makes the cast throw InvalidCastException. Each call adds one item and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace GDK
{
    public struct G2SERVICE_ITEM
    {
        public G2GUID _service;
        public G2GUID _site;

        G2SERVICE_ITEM(ref G2GUID service, ref G2GUID site)
        {
            _service = service;
            _site = site;
        }

        static public uint proc_enum_ITEM_List(ref G2GUID service, ref G2GUID site, IntPtr param)
        {
            GCHandle gch = GCHandle.FromIntPtr(param);
            List<G2SERVICE_ITEM> list = (List<G2SERVICE_ITEM>)gch.Target;
            G2SERVICE_ITEM item = new G2SERVICE_ITEM(ref service, ref site);
            list.Add(item);
            return 1;
        }
    }
}
