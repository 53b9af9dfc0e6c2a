/*
 * Asks the user to confirm printing offline on the last-used printer, naming its vendor and host
 * name in the message. It has only accept and cancel buttons and uses the small logo. Accept
 * closes with Ok and the base cancel button closes with Cancel, so the caller acts on the result
 * alone.
 */
namespace DesktopInterface
{
    using Contracts;
    using Eto.Drawing;
    using Eto.Forms;
    using Resources = Localization.Properties.Resources;
    using System;

    internal sealed class OfflinePrintConfirmationDialog : BaseDialog
    {
        private readonly Printer lastUsedPrinter;
        private Label message;

        public OfflinePrintConfirmationDialog(Printer lastUsedPrinter)
        {
            // Must be set before SetupDialog, because the message text is built from it there.
            this.lastUsedPrinter = lastUsedPrinter;
            SetupDialog();
        }

        private void SetupDialog()
        {
            Icon = Icon.FromResource("DesktopInterface.Resources.TorleTec.ico");
            Title = Resources.OfflinePrinterSelectionDialog_DialogTitle;
            ID = "OfflinePrintConfirmationDialog";

            ClientSize = new Size(470, 120);

            SetupControls();
            // True selects the small logo for this short dialog.
            SetDialogContent(GetContentLayout(), true);
        }

        private void SetupControls()
        {
            // The format string receives the vendor as argument 0 and the host name as argument 1.
            message = new Label { Text = string.Format(Resources.OfflinePrinterSelectionDialog_Message, lastUsedPrinter.Vendor, lastUsedPrinter.HostName) };
            
            CreateAcceptButton(Resources.OfflinePrinterSelectionDialog_AcceptButton, OnAcceptButtonClicked);
            CreateCancelButton();
        }

        private Layout GetContentLayout()
        {
            var controlsLayout = new TableLayout();
            // The empty scaling row takes the spare height and pushes the message toward the
            // bottom of the content area.
            controlsLayout.Rows.Add(new TableRow { ScaleHeight = true });
            controlsLayout.Rows.Add(new TableRow(
                                    new TableLayout
                                    {
                                        Spacing = new Size(5, 5),
                                        Rows =
                                {
                                    new TableRow(
                                        new TableCell(message) { ScaleWidth = false })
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

        private void OnAcceptButtonClicked(object sender, EventArgs e)
        {
            // No other work happens here; the caller acts on the Ok result.
            Close(DialogResult.Ok);
        }
    }
}
