// Bouche-trou : ce que le compilateur XAML de WinUI (un programme Windows) génère pour App.xaml et
// FenetreWeb.xaml. Compilé à sa place hors de Windows seulement (voir Elleza.csproj), pour que le C# du
// programme se compile ici contre les vraies assemblées de référence ; sous Windows, le compilateur XAML
// produit le vrai code et ce fichier n'est pas compilé.
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;

namespace Elleza
{
    partial class App
    {
        private bool _contentLoaded;
        private Elleza_XamlTypeInfo.XamlMetaDataProvider? _fournisseur;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("ms-appx:///src/App.xaml"), ComponentResourceLocation.Application);
        }

        private Elleza_XamlTypeInfo.XamlMetaDataProvider Fournisseur => _fournisseur ??= new();

        public IXamlType GetXamlType(Type type) => Fournisseur.GetXamlType(type);
        public IXamlType GetXamlType(string fullName) => Fournisseur.GetXamlType(fullName);
        public XmlnsDefinition[] GetXmlnsDefinitions() => Fournisseur.GetXmlnsDefinitions();
    }

    partial class FenetreWeb : Window
    {
        private bool _contentLoaded;
        internal Grid Racine = null!;
        internal WebView2 Vue = null!;
        internal StackPanel Accueil = null!;
        internal Grid BarreTitre = null!;
        internal ProgressRing Attente = null!;

        public void InitializeComponent()
        {
            if (_contentLoaded) return;
            _contentLoaded = true;
            Application.LoadComponent(this, new Uri("ms-appx:///src/FenetreWeb.xaml"), ComponentResourceLocation.Application);
            // Les éléments nommés, retrouvés par leur nom dans l'arbre chargé.
            Racine = (Grid)Content;
            Vue = (WebView2)Racine.FindName(nameof(Vue));
            Accueil = (StackPanel)Racine.FindName(nameof(Accueil));
            BarreTitre = (Grid)Racine.FindName(nameof(BarreTitre));
            Attente = (ProgressRing)Racine.FindName(nameof(Attente));
        }
    }
}

namespace Elleza.Elleza_XamlTypeInfo
{
    /// <summary>Les types des deux fichiers XAML sont tous des contrôles WinUI : leur fournisseur répond.</summary>
    public sealed class XamlMetaDataProvider : IXamlMetadataProvider
    {
        private readonly Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider _controles = new();

        public IXamlType GetXamlType(Type type) => _controles.GetXamlType(type);
        public IXamlType GetXamlType(string fullName) => _controles.GetXamlType(fullName);
        public XmlnsDefinition[] GetXmlnsDefinitions() => _controles.GetXmlnsDefinitions();
    }
}
