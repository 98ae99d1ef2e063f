// Stand-in for the MaterialDesignThemes package (not served here): the XAML namespace the app's markup
// names (xmlns:materialDesign="http://materialdesigninxaml.net/winfx/xaml/themes").
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]
[assembly: XmlnsPrefix("http://materialdesigninxaml.net/winfx/xaml/themes", "materialDesign")]
