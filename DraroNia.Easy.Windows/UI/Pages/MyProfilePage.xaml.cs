/*
 * Shows a profile screen with two tabs, personal data and products, each drawn as a clickable
 * panel and label. Clicking a panel calls Select, which recolours both tabs, builds a fresh page
 * for the chosen tab and makes it the only child of navigationGrid. A loading overlay hides the
 * grid from the moment a page is created until that page raises DataLoaded, and again whenever it
 * raises DataLoading. HasPendingChanges passes on the shown page's unsaved state through
 * IConfirmationPage.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DraroNia.Portable.Log;
using DraroNia.Portable.UI.Model.Pages;
using Brushes = System.Windows.Media.Brushes;

namespace DraroNia.Easy.Windows.UI.Pages
{
    /// <summary>
    /// Interaction logic for MyProfilePage.xaml
    /// </summary>
    public sealed partial class MyProfilePage : CrossPage, IConfirmationPage
    {
        /// <summary>
        /// This is the page now shown in navigationGrid, and it is null only until the
        /// constructor's first Select.
        /// </summary>
        private ProfilePage selectedPage;
        /// <summary>
        /// The brushes are read once from the application resources, so App.Current must hold these
        /// keys by the time this type is first used.
        /// </summary>
        private static readonly Brush HorizontalGray = (Brush) App.Current.Resources["HorizontalGray"];
        private static readonly Brush HorizontalRed = (Brush) App.Current.Resources["HorizontalRed"];

        private readonly SelectionGroup<MyDataPage> myData;
        private readonly SelectionGroup<MyProductsPage> myProducts;

        public MyProfilePage()
        {
            Logger.G();
            InitializeComponent();
            myData = new SelectionGroup<MyDataPage>(myDataBackground, myDataLabel);
            myProducts = new SelectionGroup<MyProductsPage>(myProductsBackground, myProductsLabel);
            // The data tab is selected when the page opens.
            Select(myData, myProducts);
            Logger.G("run");
        }

        private void MyDataBackground_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Logger.G();
            Select(myData, myProducts);
            Logger.G("run");
        }

        private void MyProductsBackground_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Logger.G();
            Select(myProducts, myData);
            Logger.G("run");
        }

        private void Select<T1, T2>(SelectionGroup<T1> selected, SelectionGroup<T2> unselected)
            where T1 : ProfilePage, new()
            where T2 : ProfilePage, new()
        {
            // The selection is ignored when the clicked tab's page is already shown. It is also
            // ignored when the other tab's page has unsaved changes and ConfirmPageChange returns
            // false. && binds tighter than ||, so each pair is tested as a unit.
            if ( selectedPage != null  &&  Equals(selectedPage, selected.Page) || 
                 unselected.Page != null && unselected.Page.HasPendingChanges && !MainWindow.ConfirmPageChange() )
            {
                return;
            }

            unselected.Panel.Background = HorizontalGray;
            unselected.Label.Foreground = Brushes.Black;
            selected.Panel.Background = HorizontalRed;
            selected.Label.Foreground = Brushes.White;

            // The overlay goes up before the new page exists, and only that page's DataLoaded
            // event takes it down again.
            SetLoadingGridVisibility();
            // RegenPage always builds a new instance, so going back to a tab discards the earlier
            // page and any edits it held.
            selectedPage = selected.RegenPage();
            selectedPage.DataLoaded += OnDataLoaded;
            selectedPage.DataLoading += OnDataLoading;

            // Clearing first keeps the new page as the grid's only child.
            navigationGrid.Children.Clear();
            navigationGrid.Children.Add(selectedPage);
        }

        private void SetLoadingGridVisibility(bool visibility = true)
        {
            loadingGrid.Visibility = visibility.ToVisibility();
            // The grid is set to the opposite of the overlay, and Hidden keeps its layout space
            // while the overlay shows.
            navigationGrid.Visibility = visibility ? Visibility.Hidden : Visibility.Visible;
        }

        private void OnDataLoading(object sender, System.EventArgs e)
        {
            SetLoadingGridVisibility();
        }

        private void OnDataLoaded(object sender, System.EventArgs e)
        {
            SetLoadingGridVisibility(false);
        }

        public bool HasPendingChanges
        {
            get { return selectedPage != null && selectedPage.HasPendingChanges; }
        }

        /// <summary>
        /// Pairs a tab's panel and label with the page it last created. Page stays null until
        /// RegenPage is called.
        /// </summary>
        private sealed class SelectionGroup<T>
            where T : ProfilePage, new()
        {
            public SelectionGroup(Panel panel, Label label)
            {
                Panel = panel;
                Label = label;
            }

            public Panel Panel { get; private set; }
            public Label Label { get; private set; }
            public T Page { get; private set; }

            public T RegenPage()
            {
                Page = new T();
                return Page;
            }
        }
    }
}
