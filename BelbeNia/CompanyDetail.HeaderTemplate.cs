#region Summary
/**************************************************************************
 * @brief           CompanyDetail C# Code-Behind File
 * 
 *@file             CompanyDetail.xaml.cs
 *@details          This page displays the detail information about a company and its contacts.
 ***************************************************************************/
#endregion

#region Using Statements
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.DataControls.ListView;
using System.Collections.Generic;
using Plugin.Connectivity;
using System.Linq;
using System.IO;
#endregion

namespace BelbeNia
{
    public partial class CompanyDetail : ContentPage
    {
        #region Page Globals

        // Header template: centred header text with an underline that is shown while the header is selected
        private static readonly ControlTemplate HeaderTemplate = new ControlTemplate(() =>
        {
            // Xamarin.Forms runs this factory each time the template is applied, so every header
            // gets its own controls even though the template is static; the grid has a single
            // cell, so the line and the text overlap there.
            var headerGrid = new Grid
            {
                Padding = new Thickness(0, 10, 0, 20)
            };
            // The colour is looked up by resource key and follows later changes to that resource.
            headerGrid.SetDynamicResource(VisualElement.BackgroundColorProperty, "PageBackgroundColour");

            var selectedLine = new BoxView
            {
                BackgroundColor = Color.FromHex("#70CBD1"),
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 5
            };
            // TemplateBinding reads IsSelected from the control the template is applied to, so the
            // underline shows only for the selected header.
            selectedLine.SetBinding(VisualElement.IsVisibleProperty, new TemplateBinding("IsSelected"));
            headerGrid.Children.Add(selectedLine);

            // The 13-unit bottom margin keeps the text above the 5-unit line at the bottom of the
            // shared cell.
            var headerStack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Margin = new Thickness(0, 0, 0, 13)
            };

            var headerText = new Label
            {
                FontSize = 20,
                TextColor = Color.Black,
                HorizontalTextAlignment = TextAlignment.Center
            };
            headerText.SetBinding(Label.TextProperty, new TemplateBinding("Text"));
            headerStack.Children.Add(headerText);

            // Added after the line, so the text stack is drawn above it.
            headerGrid.Children.Add(headerStack);
            return headerGrid;
        });
        #endregion
    }
}
