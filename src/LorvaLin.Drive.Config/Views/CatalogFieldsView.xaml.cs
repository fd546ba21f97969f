/*
 * Code-behind whose constructor only loads the view's markup via InitializeComponent.
 */
namespace LorvaLin.Drive.Config.Views;

public partial class CatalogFieldsView
{
    public CatalogFieldsView() => InitializeComponent();
}
