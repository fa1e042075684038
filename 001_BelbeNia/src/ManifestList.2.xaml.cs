namespace BelbeNia
{
    using System.CodeDom.Compiler;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    public partial class ManifestList : ContentPage
    {
        
        #pragma warning disable 1591, 0169, 0414
        
        [GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private StackLayout activityIndicator;
        
        [GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private ActivityIndicator Loading;
        
        [GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private ListView lvManifestLines;
        
        [GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private Button btnCompleteManifest;
        
        #pragma warning restore 1591, 0169, 0414
        
        private void __InitComponentRuntime()
        {
            this.LoadFromXaml(typeof(ManifestList));
            activityIndicator = this.FindByName<StackLayout>("activityIndicator");
            Loading = this.FindByName<ActivityIndicator>("Loading");
            lvManifestLines = this.FindByName<ListView>("lvManifestLines");
            btnCompleteManifest = this.FindByName<Button>("btnCompleteManifest");
        }
    }
}
