/*
 * Base WPF page for viewing and editing the signed-in user's profile, holding a User that is also
 * the page's DataContext. Subclasses supply the buttons, the way fields are filled from a User,
 * and edit mode. Save posts the user as JSON and reloads the fields from the server's reply, while
 * Cancel refetches the profile to drop local edits. Both start by disabling editing and toggling
 * Save and both Cancel buttons, then toggle buttons again depending on the outcome. WithProgress
 * brackets work with the DataLoading and DataLoaded events.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DraroNia.Portable.ADT;
using DraroNia.Portable.ADT.Fallible;
using DraroNia.Portable.Log;
using DraroNia.Portable.POD;
using DraroNia.Portable.Extensions;
using DraroNia.PC;
using DraroNia.Portable.Server;
using DraroNia.Portable.UI.Controller;
using DraroNia.Easy.Windows.UI.Controls;

namespace DraroNia.Easy.Windows.UI.Pages {
    public abstract class ProfilePage : CrossPage {
        #region Fields

        private User user;

        #endregion

        #region Methods

        protected abstract ContentControl EditButton { get; }
        protected abstract ContentControl CancelButton2 { get; }
        protected abstract ContentControl CancelButton { get; }
        protected abstract ContentControl SaveButton { get; }
        protected abstract Fallible<Unit> LoadDataFromUserObject(User arg);
        protected abstract void SetEditable(bool editable = true);
        public abstract bool HasPendingChanges { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Assigning User also replaces DataContext, so bindings follow the new object rather than
        /// the old one.
        /// </summary>
        public User User {
            get { return user; }
            protected set {
                user = value;
                DataContext = user;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Starts with an empty User so bindings have a target before any profile is loaded.
        /// </summary>
        protected ProfilePage() {
            User = new User();
        }

        #endregion

        #region Functions

        protected async Task Save() {
            SetEditable(false);
            ToggleButtonContent(SaveButton);
            ToggleButtonContent(CancelButton);
            ToggleButtonContent(CancelButton2);
            var jobject = User.ToJObject();

            // Gets a token, posts the JSON to users/myprofile and parses the reply as a User,
            // which then goes to LoadDataFromUserObject. The final flag is true only when both
            // Password and OldPassword are blank or whitespace.
            await (await TokenUtils.Retrieve()
                   .SelectMany(async token => await HttpClientJSONExtensions.PostJSONRoundtrip(
                       "users/myprofile", jobject, App.Current.Lang, CancellationToken.None, token,
                       string.IsNullOrWhiteSpace(User.Password) && string.IsNullOrWhiteSpace(User.OldPassword)), (token, json) => json.FromJToken<User>())
                   .ConfigureAwait(true))
                .Select(LoadDataFromUserObject)
                .Case(async (error, code) => {
                    // An unauthenticated error asks the main window to reauthenticate, but the
                    // error is still logged and the buttons restored below.
                    if(code == ErrorCode.UNAUTHENTICATED_CLIENT) {
                        App.Current.OnMainWindow(parent => parent.Reauthenticate());
                    }

                    await Logger.E(LogTag.PROFILE_PAGE, code, "Update error: {0}", error);
                    // On failure, editing is turned back on and the three buttons are toggled
                    // again, returning them to their state before Save.
                    SetEditable();
                    ToggleButtonContent(SaveButton);
                    ToggleButtonContent(CancelButton);
                    ToggleButtonContent(CancelButton2);
                }, success => {
                    // On success only Edit is toggled, so editing stays off and Save and both
                    // Cancel buttons keep their flipped state.
                    ToggleButtonContent(EditButton);
                    return Task.FromResult(0);
                });
        }

        protected static void ToggleButtonContent(ContentControl button) {
            if(button == null) {
                throw new ArgumentNullException(nameof(button));
            }

            // Flips IsEnabled. When the content is a Grid, each direct Image child has its
            // Visibility inverted, so two images with opposite visibility swap places.
            button.IsEnabled = !button.IsEnabled;
            if(button.Content is Grid grid) {
                foreach(var child in Children<Image>(grid).Where(child => child != null)) {
                    child.Visibility = child.Visibility.Invert();
                }
            }
        }

        protected static IEnumerable<T> Children<T>(Panel grid) where T : UIElement {
            if(grid == null) {
                throw new ArgumentNullException(nameof(grid));
            }

            // Only direct children of type T are returned; a null Children collection yields an
            // empty array.
            return grid.Children?.OfType<T>() ?? new T[0];
        }

        /// <summary>
        /// The empty delegates let these events be raised without a null check.
        /// </summary>
        public event EventHandler DataLoading = delegate { };
        public event EventHandler DataLoaded = delegate { };

        protected async Task Cancel() {
            SetEditable(false);
            try {
                ToggleButtonContent(SaveButton);
                ToggleButtonContent(CancelButton);
                ToggleButtonContent(CancelButton2);
                // The button toggles above run inside try, so the finally still toggles Edit if
                // one of them throws.
                Logger.D(LogTag.PROFILE_PAGE, "Getting profile");
                (await UserController.GetUserDataAsync(App.Current).ConfigureAwait(true))
                    .Select(LoadDataFromUserObject).
                    CaseAction((error, code) => {
                        // An unauthenticated error returns before logging, unlike Save, which logs
                        // every error.
                        if(code == ErrorCode.UNAUTHENTICATED_CLIENT) {
                            App.Current.OnMainWindow(parent => parent.Reauthenticate());
                            return;
                        }
                        Logger.E(LogTag.PROFILE_PAGE, "Error getting profile: {0} {1}", error, code.ToStringEnum());
                    }, success => {
                    });
            } finally {
                ToggleButtonContent(EditButton);
            }
        }

        protected static void SetEditable(Grid grid, bool editable) {
            // Only direct children are reached, so labels and check boxes inside nested panels
            // keep their state.
            foreach(var label in Children<EditableLabel>(grid)) {
                label.IsEditable = editable;
            }

            foreach(var box in Children<CheckBox>(grid)) {
                box.IsEnabled = editable;
            }
        }

        private void OnDataLoading() {
            DataLoading(this, EventArgs.Empty);
        }

        private void OnDataLoaded() {
            DataLoaded(this, EventArgs.Empty);
        }

        protected async Task WithProgress(Func<Task> action) {
            OnDataLoading();
            // If the action throws, DataLoading has already been raised but DataLoaded is not.
            await action();
            OnDataLoaded();
        }

        protected void WithProgress(Action action) {
            OnDataLoading();
            action();
            OnDataLoaded();
        }

        #endregion
    }
}
