/*
 * Common base for the modal dialogs. It wraps each dialog's own layout with a logo row on top and
 * a button row at the bottom, and offers helpers to create accept, cancel and extra buttons.
 * Subclasses must create their buttons before calling SetDialogContent, because the button row is
 * rendered from them at that moment and the controls to disable during background work are
 * captured there too. On the first Shown event the dialog centers itself on the primary screen,
 * comes to the front and raises FirstShown for the subclass. Two helpers run asynchronous work,
 * logging and reporting any exception in a warning box; one also disables the captured controls
 * meanwhile.
 */
namespace DesktopInterface
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading.Tasks;
    using Eto;
    using Eto.Drawing;
    using Eto.Forms;
    using NLog;
    using Resources = Localization.Properties.Resources;

    internal abstract class BaseDialog : Dialog<DialogResult>
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Filled by CreateExtraButton and read once by RenderButtonRow, so buttons added after
        /// SetDialogContent never appear.
        /// </summary>
        private readonly List<Button> extraButtons = new List<Button>();
        private static readonly OperatingSystemPlatform osPlatform = new OperatingSystemPlatform();
        /// <summary>
        /// Guards OnShown so that centering and FirstShown happen on the first showing only.
        /// </summary>
        private bool isShownForFirstTime = true;
        /// <summary>
        /// Captured in SetDialogContent. It stays null before that, and in that case
        /// EnableModalControls does nothing.
        /// </summary>
        private Control[] modalControls;

        protected event EventHandler<EventArgs> FirstShown;

        protected BaseDialog()
        {
            // Keeps the dialog above other windows.
            Topmost = true;
            Shown += OnShown;
        }

        protected void SetDialogContent(Layout innerLayout, bool useSmallLogo = false)
        {
            // useSmallLogo selects the symbol image instead of the full logo.
            var logoResource = useSmallLogo ? "DesktopInterface.Resources.TorleTec_Symbol.png" : "DesktopInterface.Resources.TorleTec_SafeQ_RGB.png";
            var torletecLogoImageView = new ImageView { Image = Bitmap.FromResource(logoResource) };

            var mainLayout = new TableLayout
                                                {
                Spacing = new Size(5, 5),
                Padding = new Padding(10),
                                                    Rows =
                                                    {
                       new TableRow(new TableCell(torletecLogoImageView)) { ScaleHeight = false },
                                                        new TableRow(innerLayout) { ScaleHeight = true },
                                                        RenderButtonRow()
                                                    }
                                                };
            Content = mainLayout;

            // Takes every non-layout control under the main layout except the abort button, so
            // cancel stays usable while background work runs.
            modalControls = mainLayout.Children.Where(x => !(x is Layout) && x != AbortButton).ToArray();
        }

        private TableRow RenderButtonRow()
        {
            // The leading empty cell scales with width, which pushes all buttons to the right
            // edge.
            var buttonRow = new TableRow(new TableCell { ScaleWidth = true });
            foreach (var extraButton in extraButtons)
            {
                buttonRow.Cells.Add(new TableCell(extraButton));
            }

            // On macOS the cancel button comes before the accept button; elsewhere accept comes
            // first. Extra buttons always precede both.
            if (osPlatform.IsMac)
            {
                AddButton(buttonRow, AbortButton);
                AddButton(buttonRow, DefaultButton);
            }
            else
            {
                AddButton(buttonRow, DefaultButton);
                AddButton(buttonRow, AbortButton);
            }

            // Wraps the row in its own table so the button spacing (5 horizontally, 0 vertically)
            // is independent of the main layout's spacing.
            return new TableRow(new TableCell(new TableLayout { Spacing = new Size(5, 0), Rows = { buttonRow } })) { ScaleHeight = false};
        }

        private static void AddButton(TableRow buttonRow, Button button)
        {
            // Skips a button the dialog never created.
            if (button != null)
            {
            buttonRow.Cells.Add(new TableCell(button));
        }
        }

        protected void OnShown(object sender, EventArgs e)
        {
            if (!isShownForFirstTime)
            {
                return;
            }

            OnFirstShown();
            isShownForFirstTime = false;
        }

        private void CenterOnPrimaryScreen()
        {
            var screenLocation = Screen.PrimaryScreen.WorkingArea.Center;
            // Subtracts half the client size from the working area's center so that the dialog's
            // middle sits there. For example, a 400x170 dialog on a working area centered at
            // (960,520) is placed at (760,435).
            screenLocation.X -= ClientSize.Width / 2;
            screenLocation.Y -= ClientSize.Height / 2;

            Location = new Point(screenLocation);
        }

        private void OnFirstShown()
        {
            CenterOnPrimaryScreen();
            BringToFront();

            // Raised after centering, so subclass handlers such as focusing a field or starting a
            // load run with the dialog already positioned.
            FirstShown?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Leaves the controls enabled while the task runs. Failures are logged and shown with the
        /// given message or a generic one, and the returned task then completes normally.
        /// </summary>
        protected async Task RunInBackground(Func<Task> task, string errorMessage = null)
        {
            try
            {
                await task();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                MessageBox.Show(this, errorMessage ?? Resources.GenericDialog_ErrorOccurredDuringBackgroundOperation, MessageBoxType.Warning);
            }
        }

        protected async Task RunActionInBackground(Func<Task> task, string errorMessage = null)
        {
            // Controls are disabled before the await and re-enabled in finally, so they come back
            // whether the task completes or throws.
            EnableModalControls(false);
            try
            {
                await task();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                MessageBox.Show(this, errorMessage ?? Resources.GenericDialog_ErrorOccurredDuringBackgroundOperation, MessageBoxType.Warning);
            }
            finally
            {
                EnableModalControls(true);
            }
        }

        private void EnableModalControls(bool enabled)
        {
            if (modalControls == null)
            {
                return;
            }

            foreach (Control control in modalControls)
            {
                control.Enabled = enabled;
            }
        }

        protected void CreateExtraButton(string text, string controlId, EventHandler<EventArgs> onClick)
        {
            var extraButton = new Button
                              {
                                  Text = text,
                                  ID = controlId
                              };
            extraButton.Click += onClick;

            extraButtons.Add(extraButton);
        }

        protected void CreateAcceptButton(string text, EventHandler<EventArgs> onClick)
        {
            DefaultButton = new Button
                            {
                                Text = text,
                                ID = "AcceptButton"
            };

            // There is no automatic close here; the subclass's handler decides when to close with
            // Ok.
            DefaultButton.Click += onClick;
        }

        protected void CreateCancelButton(string text = null, EventHandler<EventArgs> onClick = null)
        {
            AbortButton = new Button
                          {
                              Text = text ?? Resources.GenericDialog_CancelButton,
                              ID = "CancelButton"
                          };
            // Without a handler, the button closes the dialog with Cancel. A supplied handler
            // replaces that behavior entirely.
            AbortButton.Click += onClick ?? ((s, e) => Close(DialogResult.Cancel));
        }
    }
}
