/*
 * Edits the user's tools as two panels of rows: BranolioModel rows and NonBranolioModel rows,
 * built from the profile that UserController returns. Loading replaces both panels and keeps a
 * clone as SavedUser. Pending changes are found by copying the rows' tools into a clone of User
 * and comparing it with that copy. Save and Next both check the rows first and then copy their
 * tools into User. Save goes on to the inherited Save, while Next raises NextClicked with the user
 * and the form kind. Setting a FormKind other than NotSet switches the page to a mode where only
 * Next is shown and the rows are editable.
 */
namespace DraroNia.Easy.Windows.UI.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using DraroNia.Portable.ADT;
    using DraroNia.Portable.ADT.Fallible;
    using DraroNia.Portable.Log;
    using DraroNia.Portable.POD;
    using DraroNia.Portable.UI.Controller;
    using DraroNia.Portable.UI.Model;
    using UI.Controls;

    /// <summary>
    /// The user's tools: one row per 884 and one per other tool, added, deleted and saved with the
    /// profile. In register mode, Next hands the user on instead of saving.
    /// </summary>
    public sealed partial class MyProductsPage
    {
        /// <summary>
        /// NotSet is the profile mode with edit, save and cancel buttons. Any other value is the
        /// mode driven by Next.
        /// </summary>
        private FormKind formKind;
        /// <summary>
        /// The state last given to SetEditable. AddRow reapplies it so that a new row matches the
        /// page.
        /// </summary>
        private bool editable;

        public event EventHandler<MyDataPage.UserDataEventArgs> NextClicked;

        /// <summary>
        /// The profile as loaded, to tell unsaved changes.
        /// </summary>
        User SavedUser { get; set; }

        public MyProductsPage()
        {
            InitializeComponent();
            SavedUser = User;
            // The page starts read-only until edit mode or a form kind enables editing.
            SetEditable(false);
        }

        public FormKind FormKind
        {
            set
            {
                formKind = value.Trace(LogTag.Pages, "FormKind set to", LogLevel.Debug);
                // NotSet leaves the buttons as they are.
                if (value == FormKind.NotSet)
                {
                    return;
                }

                nextButton.Visibility = Visibility.Visible;
                // Outside NotSet the profile buttons are hidden and the rows become editable at
                // once.
                editButton.Visibility = saveButton.Visibility = cancelButton.Visibility = cancelButton2.Visibility = Visibility.Collapsed;
                SetEditable();
            }
        }

        /// <summary>
        /// A read-only page never has pending changes. A clone takes the rows' tools, so User is
        /// not changed by the check.
        /// </summary>
        public override bool HasPendingChanges => editable && WithToolsFromRows(User.Clone()) != SavedUser;

        protected override ContentControl EditButton => editButton;

        protected override ContentControl CancelButton2 => cancelButton2;

        protected override ContentControl CancelButton => cancelButton;

        protected override ContentControl SaveButton => saveButton;

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            Logger.SafeWrapAsync(InnerLoaded)(sender, e);
        }

        async Task InnerLoaded()
        {
            await WithProgress(async () =>
            {
                // Rows are locked while loading. LoadDataFromUserObject runs only when the profile
                // arrives.
                SetEditable(false);
                (await UserController.GetUserDataAsync(App.Current).ConfigureAwait(true))
                    .Select(LoadDataFromUserObject)
                    .CaseAction((error, code) =>
                    {
                        // Credential and authentication errors send the user back to login instead
                        // of logging an error.
                        if (code == ErrorCode.CredentialProblem || code == ErrorCode.UNAUTHENTICATED_CLIENT)
                        {
                            App.Current.OnMainWindow(parent => parent.Reauthenticate());
                            return;
                        }
                        Logger.E(LogTag.Profile, code ?? ErrorCode.Unknown, "Error getting profile: {0}", error);
                    }, success => { });

                // Loading left the page read-only, so a page with a form kind is made editable
                // again.
                if (formKind != FormKind.NotSet)
                {
                    SetEditable();
                }
            });
        }

        protected override Fallible<Unit> LoadDataFromUserObject(User user)
        {
            if (user == null) throw new ArgumentNullException(nameof(user));

            User = user;
            // SavedUser is a clone, so later edits to User do not reach it.
            SavedUser = user.Clone();

            // Both panels are emptied first, so loading twice does not duplicate rows. Null tool
            // lists count as empty.
            branolioPanel.Children.Clear();
            nonBranolioPanel.Children.Clear();
            foreach (var tool in user.BranolioTools ?? new List<BranolioTool>())
            {
                AddRow(branolioPanel, new BranolioModel(tool));
            }
            foreach (var tool in user.NonBranolioTools ?? new List<NonBranolioTool>())
            {
                AddRow(nonBranolioPanel, new NonBranolioModel(tool));
            }

            return Unit.Instance;
        }

        protected override void SetEditable(bool editable = true)
        {
            this.editable = editable;
            foreach (var row in Children<BranolioModel>(branolioPanel))
            {
                row.IsEditable = editable;
            }
            foreach (var row in Children<NonBranolioModel>(nonBranolioPanel))
            {
                row.IsEditable = editable;
            }
            // The add buttons are visible only while editing.
            addBranolioButton.Visibility = addNonBranolioButton.Visibility = editable.ToVisibility();
        }

        void AddRow<T>(Panel panel, T row) where T : UserControl, IProductModel
        {
            // A deleted row leaves its panel, so WithToolsFromRows and CheckRows no longer see it.
            row.Deleted += (s, e) => panel.Children.Remove(row);
            panel.Children.Add(row);
            // This reapplies the current state to every row, the new one included.
            SetEditable(editable);
        }

        /// <summary>
        /// The user with the tools of the rows shown.
        /// </summary>
        User WithToolsFromRows(User user)
        {
            // Both lists are rebuilt from the rows and written into the user passed in, which is
            // also returned. For example, two 884 rows and one other row give lists of 2 and 1.
            user.BranolioTools = Children<BranolioModel>(branolioPanel).Select(row => new BranolioTool { Model = row.Model, Serial = row.Serial }).ToList();
            user.NonBranolioTools = Children<NonBranolioModel>(nonBranolioPanel).Select(row => new NonBranolioTool { Model = row.Model, Type = row.Type }).ToList();
            return user;
        }

        /// <summary>
        /// Marks the empty fields of the 884 rows; false, with a message, when any field is empty.
        /// </summary>
        bool CheckRows()
        {
            var complete = true;
            // Every 884 row is checked without stopping at the first gap, so all empty fields get
            // marked. Whitespace-only text counts as empty.
            foreach (var row in Children<BranolioModel>(branolioPanel))
            {
                if (string.IsNullOrWhiteSpace(row.Model))
                {
                    row.RedModel();
                    complete = false;
                }
                if (string.IsNullOrWhiteSpace(row.Serial))
                {
                    row.RedSerial();
                    complete = false;
                }
            }
            // Other rows only need a non-null Model and Type, and they are not marked.
            complete &= Children<NonBranolioModel>(nonBranolioPanel).All(row => row.Model != null && row.Type != null);

            if (!complete)
            {
                MessageBox.Show(Portable.Properties.Loc.Mandatory_fields, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return complete;
        }

        void AddBranolioButton_Click(object sender, RoutedEventArgs e)
        {
            AddRow(branolioPanel, new BranolioModel());
        }

        void AddNonBranolioButton_Click(object sender, RoutedEventArgs e)
        {
            AddRow(nonBranolioPanel, new NonBranolioModel());
        }

        void EditButton_Click(object sender, RoutedEventArgs e)
        {
            SetEditable();

            ToggleButtonContent(EditButton);
            ToggleButtonContent(SaveButton);
            ToggleButtonContent(CancelButton);
            ToggleButtonContent(CancelButton2);
        }

        async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Incomplete rows stop the save. Otherwise the rows' tools are copied into User before
            // Save runs.
            if (!CheckRows())
            {
                return;
            }
            WithToolsFromRows(User);
            await WithProgress(() => Save());
        }

        async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            await WithProgress(() => Cancel());
        }

        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckRows())
            {
                return;
            }
            // Next saves nothing. It hands on User with the rows' tools and the form kind. With no
            // subscriber, nothing happens.
            NextClicked?.Invoke(this, new MyDataPage.UserDataEventArgs(WithToolsFromRows(User), formKind));
        }
    }
}
