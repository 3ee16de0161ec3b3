using Rhino;
using Rhino.Commands;
using Rhino.UI;
using MelneTo.Core.Services.Cloud;
using MelneTo.UI.Panels;

namespace MelneTo.Commands
{
    [System.Runtime.InteropServices.Guid("ac1eb86a-0081-4f89-a0be-64e7f26ff574")]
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
                // Returns Success even when the connector fails to open, since that method already
                // reports its own error.
                CloudAccountCommand.OpenConnectorWindow();
                return Result.Success;
            }

            Panels.OpenPanel(MelneToPanel.PanelId);
            return Result.Success;
        }
    }
}
