using Rhino;
using Rhino.Commands;
using Rhino.UI;
using MelneTo.Core.Services.Cloud;
using MelneTo.UI.Panels;

namespace MelneTo.Commands
{
    [System.Runtime.InteropServices.Guid("ac1eb86a-0081-4f89-a0be-64e7f26ff574")]
    [CommandStyle(Style.ScriptRunner)]
    public sealed class ShowMelneToPanelCommand : Command
    {
        public override string EnglishName => "MelneTo";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only checks that a session file decrypts; token expiry and the trusted window are
            // not checked here.
            var session = CalsavexCloudSettingsService.GetSession();
            if (session is null)
            {
                // The connector's result is returned, so a connector that fails to open is a
                // failed command; that method has already reported its own error.
                return CloudAccountCommand.OpenConnectorWindow();
            }

            Panels.OpenPanel(MelneToPanel.PanelId);
            return Result.Success;
        }
    }
}
