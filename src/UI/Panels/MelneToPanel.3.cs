using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using MelneTo.Models;
using MelneTo.Services;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.FileIO;
using Rhino.UI;

namespace MelneTo.UI.Panels
{
    public partial class MelneToPanel : UserControl
    {
    }
}
