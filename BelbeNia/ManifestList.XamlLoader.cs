namespace BelbeNia
{
    using System.CodeDom.Compiler;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    public partial class ManifestList : ContentPage
    {
        
        private void __InitComponentRuntime()
        {
            // LoadFromXaml must run first, since names exist only once the tree is built; a
            // missing name gives null.
            this.LoadFromXaml(typeof(ManifestList));
            activityIndicator = this.FindByName<StackLayout>("activityIndicator");
            Loading = this.FindByName<ActivityIndicator>("Loading");
            lvManifestLines = this.FindByName<ListView>("lvManifestLines");
            btnCompleteManifest = this.FindByName<Button>("btnCompleteManifest");
        }
    }
}
