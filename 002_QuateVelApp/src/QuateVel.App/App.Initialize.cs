/*
 * Sets up the application at startup. It applies the global culture first, then loads the
 * markup-defined resources and styles, then adds shared brushes and value converters to the
 * application resource dictionary under string keys that bindings and styles can look up.
 */
using Avalonia;
using Avalonia.Markup.Xaml;
using QuateVel.App.Converters;
using Avalonia.Media;

namespace QuateVel.App;

public partial class App : Application
{
    public override void Initialize()
    {
        QuateVel.Core.Defaults.CultureService.ApplyGlobalCulture();
        // The brush and converter entries below are set with the indexer after this load, so any
        // entry loaded from markup under the same key is overwritten.
        PopulateResourcesAndStyles(null, this);

        // Each brush is built once from an ARGB hex string and shared by every control that
        // references its key.
        this.Resources["AgroSandBrush"] = new SolidColorBrush(Color.Parse("#FFD8C09A"));
        this.Resources["AgroCreamBrush"] = new SolidColorBrush(Color.Parse("#FFFFF0D8"));
        this.Resources["AgroTanBrush"] = new SolidColorBrush(Color.Parse("#FFD7BD96"));
        this.Resources["AgroSalmonBrush"] = new SolidColorBrush(Color.Parse("#FFF08B76"));
        this.Resources["AgroDarkBrownBrush"] = new SolidColorBrush(Color.Parse("#FF47231A"));
        this.Resources["AgroDeepBrownBrush"] = new SolidColorBrush(Color.Parse("#FF452C16"));
        this.Resources["AgroAmberBrush"] = new SolidColorBrush(Color.Parse("#FFEE9B45"));
        this.Resources["AgroShadowBrush"] = new SolidColorBrush(Color.Parse("#883B2614"));
        this.Resources["AgroBarkBrush"] = new SolidColorBrush(Color.Parse("#FF49331D"));
        this.Resources["AgroOverlayBrush"] = new SolidColorBrush(Color.Parse("#C224190E"));

        // Converters are registered as single shared instances. The status brush converter's key
        // does not match its class name, so markup must use "QuateVelusBrushConverter".
        this.Resources["AgroDateDisplayConverter"] = new DateDisplayConverter();
        this.Resources["AgroNumberDisplayConverter"] = new NumberDisplayConverter();
        this.Resources["AgroCurrencyDisplayConverter"] = new CurrencyDisplayConverter();
        this.Resources["AgroBooleanYesNoConverter"] = new BooleanYesNoConverter();
        this.Resources["QuateVelusBrushConverter"] = new BiologicalAgentStatusBrushConverter();
    }
}
