// Stand-in for the bridge to the CAD application (Renga). The application is a host that is not
// rebuilt here, and none runs on this machine: no instance can hold the object, so the adapter says
// so and reports false, as the real bridge does when no running instance has the source project.
using System;

namespace Welletec.Pilot.Bim.SDK.RengaComAdapterSample
{
    public static class Adapter
    {
        public static bool ShowObjectInRenga(Guid objectId)
        {
            Console.WriteLine($"No running Renga instance holds the object {objectId}.");
            return false;
        }
    }
}
