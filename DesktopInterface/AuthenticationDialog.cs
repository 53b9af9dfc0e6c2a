/*
 * Asks the user for a user name and password and checks them against a user server before the
 * dialog closes. The two text fields are two-way bound to a nested model that serves as the
 * dialog's data context, so the accept handler reads the typed values from the model rather than
 * from the controls. Construction builds the controls, hands the layout to the base dialog, and
 * subscribes to the base first-shown event so the name field gets focus. Acceptance runs the
 * server call through the base helper, which disables the dialog's controls until the call
 * finishes.
 */
namespace DesktopInterface
{
    using System;
    using System.Threading.Tasks;
    using Contracts;
    using Eto.Drawing;
    using Eto.Forms;
    using RemoteProxies;
    using Resources = Localization.Properties.Resources;

    internal sealed class AuthenticationDialog : BaseDialog
    {
        private readonly IUserServer userServer;

        /// <summary>
        /// Data context for both bindings. Its constructor starts both values as empty strings, so
        /// a credential is sent with empty fields rather than null ones if the user types nothing.
        /// </summary>
        private readonly AuthenticationModel authenticationModel = new AuthenticationModel();

        private TextBox userNameField;

        private PasswordBox passwordField;

        private Label userNameLabel;

        private Label passwordLabel;

        /// <summary>
        /// Set only after a successful check, so callers should read it once the dialog has
        /// returned Ok.
        /// </summary>
        public string UserName { get; set; }

        public AuthenticationDialog(IUserServer userServer)
        {
            this.userServer = userServer;
            SetupDialog();
        }

        private void SetupDialog()
        {
            // The TextBinding bindings created in SetupControls resolve against this data context.
            DataContext = authenticationModel;
            Icon = Icon.FromResource("DesktopInterface.Resources.TorleTec.ico");
            Title = Resources.AuthenticationDialog_Title;
            ID = "AuthenticationDialog";

            ClientSize = new Size(400, 170);

            // The controls must exist before the layout is built and passed to SetDialogContent,
            // which also reads the accept and cancel buttons created in SetupControls.
            SetupControls();
            SetDialogContent(GetContentLayout());

            FirstShown += OnFirstShown;
        }

        private void SetupControls()
        {
            userNameLabel = new Label { Text = Resources.AuthenticationDialog_UsernameLabel_Content };
            userNameField = new TextBox { ID = "UserNameField" };
            userNameField.TextBinding.BindDataContext((AuthenticationModel x) => x.UserName, DualBindingMode.TwoWay);

            passwordLabel = new Label { Text = Resources.AuthenticationDialog_PasswordLabel_Content };
            passwordField = new PasswordBox { ID = "PasswordField" };
            passwordField.TextBinding.BindDataContext((AuthenticationModel x) => x.Password, DualBindingMode.TwoWay);

            CreateAcceptButton(Resources.BillingCodeDialog_AcceptButton_Content, OnAcceptButtonClicked);
            CreateCancelButton();
        }

        private Layout GetContentLayout()
        {
            var controlsLayout = new TableLayout();
            // This empty row scales with height, so it takes the spare space above and pushes the
            // field rows toward the bottom of the content area.
            controlsLayout.Rows.Add(new TableRow { ScaleHeight = true });
            controlsLayout.Rows.Add(new TableRow(
                                            new TableLayout
                                            {
                                                Spacing = new Size(5, 5),
                                                Rows =
                                                {
                                                    new TableRow(
                                                        new TableCell(userNameLabel),
                                                        new TableCell(userNameField) { ScaleWidth = true })
                                                    {
                                                        ScaleHeight = false
                                                    },
                                                    new TableRow(
                                                        new TableCell(passwordLabel),
                                                        new TableCell(passwordField) { ScaleWidth = true })
                                                    {
                                                        ScaleHeight = false
                                                    }
                                                }
                                            })
                                    {
                                        ScaleHeight = false
                                    });
            return controlsLayout;
        }

        private void OnFirstShown(object sender, EventArgs e)
        {
            // Runs only on the first showing, from the base class's Shown handling.
            userNameField.Focus();
        }

        private async void OnAcceptButtonClicked(object sender, EventArgs e)
        {
            // RunActionInBackground disables the dialog's controls while this runs. If the call
            // throws, it shows the could-not-verify message, so a failed call is reported
            // differently from a rejected login.
            await RunActionInBackground(async () =>
                                               {
                // ConfigureAwait(true) resumes on the captured context, so the following Close or
                // MessageBox runs where the dialog's UI lives.
                var authResult = await userServer.Authenticate(
                    "AuthenticationService.AuthenticateUserByUsernameAndPassword",
                    new UserCredentials { UserName = authenticationModel.UserName, Password = authenticationModel.Password },
                    true).ConfigureAwait(true);

                                                   // Any status other than Ok is reported as invalid
                                                   // credentials, and the dialog stays open for another
                                                   // try.
                                                   if (authResult.Status == AuthenticationStatus.Ok)
                                                   {
                    // Copied from the model before closing so the caller can read the accepted
                    // name.
                    UserName = authenticationModel.UserName;
                                                       Close(DialogResult.Ok);
                                                   }
                                                   else
                                                   {
                                                       MessageBox.Show(
                                                           this,
                                                           Resources.AuthenticationDialog_Message_InvalidCredentials,
                                                           MessageBoxType.Warning);
                                                   }
                                               },
                Resources.AuthenticationDialog_Message_CouldNotVerifyCredentials).ConfigureAwait(false);
        }


        /// <summary>
        /// Binding target for the two text fields, read by the accept handler when it builds the
        /// credentials.
        /// </summary>
        internal sealed class AuthenticationModel
        {
            public string UserName { get; set; }

            public string Password { get; set; }


            public AuthenticationModel()
            {
                UserName = "";
                Password = "";
            }
        }
    }
}
