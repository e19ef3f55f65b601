using Avalonia.Controls;

namespace Gml.Launcher.Views.Components;

/// <summary>Компактный блок баланса для шапки/меню.</summary>
public partial class AccountBalance : UserControl
{
    /// <summary>
    /// Expects an AccountBalancePresentation context; null or missing text shows a dash.
    /// </summary>
    public AccountBalance()
    {
        InitializeComponent();
    }
}
