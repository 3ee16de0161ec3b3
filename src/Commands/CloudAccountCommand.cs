/*
 * Opens the cloud account connector window by running a connector command through Rhino's script
 * runner. If that fails it loads the login plug-in and retries. Each outcome, including an
 * exception, is written to the command line when it fails and mapped to Success or Failure. The
 * panel command reuses this method.
 */
using Rhino.Commands;
using Rhino;
using System.Runtime.InteropServices;

namespace MelneTo.Commands
{
    [System.Runtime.InteropServices.Guid("ec2d5f13-bc3b-4621-b4d9-33b018f41abd")]
    [CommandStyle(Style.ScriptRunner)]
    public sealed class CloudAccountCommand : Command
    {
        private static readonly System.Guid CalsavexCloudLoginPluginId = new("91fd1632-2cc7-48b2-9f51-7f26031ae66e");

        public override string EnglishName => "MelneToCloudAccount";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return OpenConnectorWindow();
        }

        internal static Result OpenConnectorWindow()
        {
            try
            {
                // A false result means the command did not run, and control moves to the
                // load-and-retry path below. Echo is off.
                if (RhinoApp.RunScript("_CalsavexCloudConnector", false))
                {
                    return Result.Success;
                }

                // The login plug-in may not be loaded yet.
                Rhino.PlugIns.PlugIn.LoadPlugIn(CalsavexCloudLoginPluginId);

                // The plain retry comes first. The '!' form, which in Rhino macros cancels any
                // running command before starting, is tried only if that retry also fails.
                if (RhinoApp.RunScript("_CalsavexCloudConnector", false) || RhinoApp.RunScript("! _CalsavexCloudConnector", false))
                {
                    return Result.Success;
                }

                RhinoApp.WriteLine("[Calsavex Cloud] No se pudo abrir el conector. Reinstala/actualiza 'CalsavexCloudLogin' desde PackageManager.");
                return Result.Failure;
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine($"[Calsavex Cloud] No se pudo abrir la cuenta: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
