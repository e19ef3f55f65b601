/*
 * Avalonia user control whose layout comes entirely from its paired markup.
 */
using Avalonia.Controls;

namespace Gml.Launcher.Views.Components {
  public partial class ServerStatusBadge : UserControl {
    public ServerStatusBadge() {
      // Builds the markup's controls; skipping it leaves the badge empty.
      InitializeComponent();
    }
  }
}
