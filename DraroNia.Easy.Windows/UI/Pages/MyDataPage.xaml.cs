/*
 * Drives a WPF user-profile form whose behaviour is picked by FormKind: NotSet loads the profile
 * from the server and shows it read-only until Edit is pressed, while any other value shows the
 * Next button and goes straight into edit mode. On load, every mode except Register fetches the
 * profile through UserController, copies it into User and the check boxes, and keeps a SavedUser
 * baseline that HasPendingChanges compares with. Save and Next both copy the who-am-I choice and
 * the interest check boxes into User and validate first. Save then calls the inherited Save, while
 * Next raises NextClicked with the user and the mode.
 */
namespace DraroNia.Easy.Windows.UI.Pages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using Markdown.Xaml;
    using DraroNia.Portable;
    using DraroNia.Portable.ADT;
    using DraroNia.Portable.ADT.Fallible;
    using DraroNia.Portable.Extensions;
    using DraroNia.Portable.Log;
    using DraroNia.Portable.POD;
    using DraroNia.Portable.Server;
    using DraroNia.Portable.UI.Controller;
    using DraroNia.Portable.UI.Model;
    using UI;
    using UI.Controls;
    
    /// <summary>
    /// Interaction logic for MyDataPage.xaml
    /// </summary>
    public sealed partial class MyDataPage 
    {
        /// <summary>
        /// Backing value for the write-only FormKind property. Validation, SetEditable and the load
        /// logic read it to choose behaviour for each mode.
        /// </summary>
        private FormKind formKind;

        /// <summary>
        /// Payload for NextClicked: the User being edited and the mode the form was in, both fixed
        /// at construction.
        /// </summary>
        public sealed class UserDataEventArgs
        {
            public FormKind FormKind { get; private set; }

            public User User { get; private set; }

            public UserDataEventArgs(User user, FormKind formKind)
            {
                User = user;
                FormKind = formKind;
            }
        }

        /// <summary>
        /// Raised by NextButton_Click only after validation passes. Handlers run while the form is
        /// read-only and the Next button's content is toggled.
        /// </summary>
        public event EventHandler<UserDataEventArgs> NextClicked;

        public FormKind FormKind
        {
            // Write-only. NotSet is stored but changes no controls. Any other value switches to
            // the editable-email and Next layout, then runs the same path as pressing Edit, so
            // fields become editable and the button contents toggle.
            set
            {
                formKind = value.Trace(LogTag.Pages, "FormKind set to", LogLevel.Debug);

                if (value == FormKind.NotSet)
                {
                    return;
                }

                // Enable the 'Next' button
                nextButton.IsEnabled = true;

                // Show the editable email and the 'Next' button
                emailEditableLabel.Visibility = nextButton.Visibility = Visibility.Visible;

                // Hide the email, edit, save and cancel buttons
                emailLabel.Visibility = editButton.Visibility = saveButton.Visibility = 
                cancelButton.Visibility = cancelButton2.Visibility = oldPasswordLabelLabel.Visibility = 
                oldPasswordLabel.Visibility = Visibility.Hidden;

                // Trigger page initialization
                EditButton_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Compares the live User with the SavedUser baseline using the type's inequality operator,
        /// tracing both sides and the result at debug level. Right after Page_Initialized both
        /// refer to the same object; LoadDataFromUserObject later replaces the baseline with a
        /// clone.
        /// </summary>
        public override bool HasPendingChanges =>
            (User.Trace(LogTag.Pages, "User", LogLevel.Debug) != SavedUser.Trace(LogTag.Pages, "SavedUser", LogLevel.Debug))
                .Trace(LogTag.Pages, "Are different?", LogLevel.Debug);

        /// <summary>
        /// Baseline for HasPendingChanges, set in Page_Initialized and again after each profile
        /// load.
        /// </summary>
        User SavedUser { get; set; }

        public MyDataPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Enters edit mode and toggles the content of the edit, save and both cancel buttons. The
        /// FormKind setter also calls it directly with a fresh RoutedEventArgs.
        /// </summary>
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
            await WithProgress(async () =>
            {
                // Copied into User before validation, because CheckMandatoryFields reads WhoAmI
                // from User.
                User.WhoAmI = whoami.SelectedKey;
                User.InterestCategories = GetInterestCategoriesFromGrid();

                // On failure CheckFields has already shown its message, so Save is skipped and the
                // form stays in edit mode.
                if (!CheckFields())
                {
                    return;
                }

                await Save().ConfigureAwait(false);
            });
        }

        /// <summary>
        /// Runs three checks in order and shows a message box for the first failure only. First the
        /// mandatory fields (warning icon), then password and confirmation must be equal with null
        /// treated as empty, then the minimum length.
        /// </summary>
        bool CheckFields()
        {
            // Can't be empty
            if (!CheckMandatoryFields())
            {
                MessageBox.Show(Portable.Properties.Loc.Mandatory_fields, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Warning);

                return false;
            }

            // Passwords should match
            if ((passwordLabel.Text ?? "") != (confirmPasswordLabel.Text ?? ""))
            {
                MessageBox.Show(Portable.Properties.Loc.Passwords_don_t_match, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }

            // The password shouldn't be too short
            if (PasswordTooShort())
            {
                MessageBox.Show(Portable.Properties.Loc.Password_too_short, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Merges the check boxes into the existing list instead of rebuilding it. When
        /// User.InterestCategories is not null, that same list is edited in place, and names with
        /// no matching check box are kept. Example: existing [A, B], box A unchecked, box C
        /// checked, no box for B, gives [B, C].
        /// </summary>
        List<string> GetInterestCategoriesFromGrid()
        {
            var result = User.InterestCategories ?? new List<string>();

            foreach (var checkBox in Children<CheckBox>(interestsGrid))
            {
                // Membership is tested against User.InterestCategories, which is the same list as
                // result whenever it was not null.
                var userContainsCategory = User.InterestCategories != null && User.InterestCategories.Contains(checkBox.Name);

                if (checkBox.IsChecked == true)
                {
                    if (!userContainsCategory)
                    {
                        result.Add(checkBox.Name);
                    }
                }
                else
                {
                    if (userContainsCategory)
                    {
                        result.Remove(checkBox.Name);
                    }
                }
            }

            return result;
        }

        bool PasswordTooShort()
        {
            var password = passwordLabel.Text;

            // Null text passes, but any other text under 8 characters fails, so 7 characters fail
            // and 8 pass, and an empty string also fails.
            return password != null && password.Length < 8;
        }

        bool CheckMandatoryFields()
        {
            // Register mode also requires a non-blank password and confirmation. Privacy must be
            // exactly true; it is mapped to a non-blank marker or to null so it goes through the
            // same string check as the other fields.
            if (formKind == FormKind.Register && (!CheckField(User.Password) || !CheckField(confirmPasswordLabel.Text)))
            {
                return false;
            }

            var strings = new[]
            {
                User.FirstName,
                User.LastName,
                User.Email,
                User.State,
                User.Company,
                User.WhoAmI,
                Equals(User.Privacy, true) ? "T" : null,
            };

            return CheckFields(strings);
        }

        static bool CheckFields(params string[] values)
        {
            // Throws on a null array. An empty array passes, since All is true when there are no
            // elements.
            if (values == null) throw new ArgumentNullException(nameof(values));
            return values.All(CheckField);
        }

        static bool CheckField(string value)
        {
            // Null, empty and whitespace-only values all count as missing.
            return !string.IsNullOrWhiteSpace(value);
        }

        async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            await WithProgress(() => Cancel());
        }

        // ReSharper disable once OptionalParameterHierarchyMismatch
        protected override void SetEditable(bool editable = true)
        {
            // The password rows start visible only when editable and the mode is not Registered.
            // In NotSet mode the old-password row takes that value only if the user has a
            // password. The new-password rows then follow HasPassword alone, so with HasPassword
            // true they show even when editable is false.
            SetEditable(scrollingGrid, editable);
            SetEditable(interestsGrid, editable);

            whoami.IsEditable = nationsComboBox.IsEditable = editable;

            var visibility = editable && formKind != FormKind.Registered;

            if (formKind == FormKind.NotSet)
            {
                if (User.HasPassword == true)
                {
                    oldPasswordLabelLabel.Visibility = oldPasswordLabel.Visibility = visibility.ToVisibility();
                }

                visibility = User.HasPassword == true;
            }

            passwordLabelLabel.Visibility = passwordLabel.Visibility = confirmPasswordLabelLabel.Visibility =
            confirmPasswordLabel.Visibility = visibility.ToVisibility();
        }

        void Page_Initialized(object sender, EventArgs eventArgs)
        {
            // Sets the three flags to false and makes SavedUser the same object as User before any
            // profile is loaded.
            User.Privacy = false;
            User.HasPassword = false;
            User.Newsletter = false;
            SavedUser = User;

            // If the Markdown resource is missing the method returns here, so neither the privacy
            // text nor the who-am-I items get set up.
            if (!(this.Resources["Markdown"] is Markdown md))
            {
                return;
            }

            md.HyperlinkCommand = new HyperlinkCommand();

            privacyPolicy.Text = Portable.Properties.Loc.Privacy_policy;

            // Fills the combo box with the WhoAmI enum names when it loads, and only when it is
            // empty, so repeated Loaded events add no duplicates.
            whoami.Loaded += (s, v) =>
            {
                if (whoami.Items.Count == 0)
                {
                    Enum.GetNames(typeof(WhoAmI)).ForEach(key => whoami.AddItem(key));
                }
            };
        }

        void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The async load work goes through Logger.SafeWrapAsync rather than being awaited from
            // this void handler.
            Logger.SafeWrapAsync(InnerLoaded)(sender, e);
        }

        async Task InnerLoaded()
        {
            await WithProgress(async () =>
            {
                if (!VersionInfo.IsDebug)
                {
                    registrationLabel.Visibility = Visibility.Hidden;
                }

                // Starts read-only. Edit mode is turned back on at the end only when FormKind is
                // not NotSet.
                SetEditable(false);

                switch (formKind)
                {
                    // Register forms skip the server fetch entirely.
                    case FormKind.Register:
                        passwordLabelLabel.Text = new StarConverter().Convert(Portable.Properties.Loc.Password, null, 1, null) as string;
                        break;

                    default:
                        ToggleButtonContent(editButton);

                        Logger.D(LogTag.Profile, "Getting profile");

                        // ConfigureAwait(true) keeps the continuation on the UI thread, which
                        // LoadDataFromUserObject needs because it sets control properties.
                        var profileData = await UserController.GetUserDataAsync(App.Current).ConfigureAwait(true);

                        // On success LoadDataFromUserObject runs and Task.FromResult wraps its
                        // result in a finished task. On failure the handler below runs instead, so
                        // either branch yields a Task to await.
                        await profileData.Select(LoadDataFromUserObject).Case<Task>(
                        async (error, code) =>
                        {
                            // A credential problem (no token, or one the server refuses) asks for
                            // re-authentication. Any other error is logged and sends the user to Login.
                            if (code == ErrorCode.CredentialProblem || code == ErrorCode.UNAUTHENTICATED_CLIENT)
                            {
                                App.Current.OnMainWindow(parent => parent.Reauthenticate());
                            }
                            else
                            {
                                if (code.HasValue)
                                {
                                    await Logger.E(LogTag.Profile, code, "Error getting profile: {0} {1}", error, code.ToStringEnum());
                                }
                                else
                                {
                                    await Logger.E(LogTag.Profile, ErrorCode.Unknown, error);
                                }

                                await App.Current.NavigateToAsync(NavigationPage.Login);
                            }
                        }, Task.FromResult); 

                        break;
                }

                Logger.D(LogTag.Profile, "Now editable");

                // Set them

                foreach (var t in Children<CheckBox>(scrollingGrid).Select(checkBox => new { checkBox, bindingExpression = checkBox.GetBindingExpression(ToggleButton.IsCheckedProperty) })
                                                        .Where(a => a.bindingExpression != null).Select(a => a.bindingExpression))
                {
                    // Re-reads each bound IsChecked in scrollingGrid from its source, so the check
                    // boxes reflect the User now in place after the load.
                    t.UpdateTarget();
                }

                // For forms other than Register, this pairs with the toggle made before the fetch.
                ToggleButtonContent(editButton);

                // NotSet leaves the form read-only after loading; other modes go straight into
                // edit mode.
                if (formKind != FormKind.NotSet)
                {
                    SetEditable();
                }
            });
        }

        /// <summary>
        /// These four overrides hand the base class this page's button controls.
        /// </summary>
        protected override ContentControl EditButton => editButton;

        protected override ContentControl CancelButton2 => cancelButton2;

        protected override ContentControl CancelButton => cancelButton;

        protected override ContentControl SaveButton => saveButton;

        protected override Fallible<Unit> LoadDataFromUserObject(User user)
        {
            // Sets the nullable flags to false before the SavedUser clone is taken, so the
            // baseline and the live user agree on them. Check boxes change only when the profile
            // has a category list; otherwise they keep their state. All password rows are hidden,
            // the view scrolls to the top, and Unit.Instance reports success to the Fallible
            // chain.
            if (user == null) throw new ArgumentNullException(nameof(user));

            Logger.D(LogTag.Pages, "Profile is {0}", user.ToLiteralString());

            user.Privacy = user.Privacy ?? false;
            user.HasPassword = user.HasPassword ?? false;
            user.Newsletter = user.Newsletter ?? false;

            whoami.SelectedKey = user.WhoAmI;

            User = user;

            if (user.InterestCategories != null)
            {
                foreach (var checkbox in Children<CheckBox>(interestsGrid))
                {
                    checkbox.IsChecked = user.InterestCategories.Contains(checkbox.Name);
                }
            }

            SavedUser = user.Clone();

            Logger.D(LogTag.Pages, "Cloned profile is {0}", SavedUser.ToLiteralString());

            oldPasswordLabelLabel.Visibility = oldPasswordLabel.Visibility = passwordLabelLabel.Visibility = passwordLabel.Visibility = confirmPasswordLabelLabel.Visibility =
            confirmPasswordLabel.Visibility = Visibility.Hidden;

            scrollViewer.ScrollToTop();

            return Unit.Instance;
        }

        void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // WithProgress is not awaited and the work inside is synchronous. Validation matches
            // CheckFields, except that the mandatory-field message uses the error icon.
            WithProgress(() =>
            {
                User.WhoAmI = whoami.SelectedKey;

                // Can't be empty
                if (!CheckMandatoryFields())
                {
                    MessageBox.Show(Portable.Properties.Loc.Mandatory_fields, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }

                // Passwords should match
                if ((passwordLabel.Text ?? "") != (confirmPasswordLabel.Text ?? ""))
                {
                    MessageBox.Show(Portable.Properties.Loc.Passwords_don_t_match, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }

                // The password shouldn't be too short
                if (PasswordTooShort())
                {
                    MessageBox.Show(Portable.Properties.Loc.Password_too_short, Portable.Properties.Invariant.DraroNia, MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }

                SetEditable(false);

                try
                {
                    ToggleButtonContent(nextButton);

                    // Unlike Save, the list is rebuilt from checked boxes only, so categories with
                    // no check box are dropped.
                    User.InterestCategories = Children<CheckBox>(interestsGrid).Where(child => child.IsChecked == true).Select(child => child.Name).ToList();

                    NextClicked?.Invoke(this, new UserDataEventArgs(User, formKind));
                }
                finally
                {
                    // Runs even if a NextClicked handler throws, restoring the button content and
                    // edit mode.
                    ToggleButtonContent(nextButton);

                    SetEditable();
                }
            });
        }
    }
}
