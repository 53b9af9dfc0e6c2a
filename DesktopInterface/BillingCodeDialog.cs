/*
 * Lets the user pick a billing code from a tree that is filled lazily from a billing-codes cache.
 * The tree starts with a single loading placeholder, and on first show the root codes are fetched
 * and replace it. Each node with children carries its own placeholder until it is expanded, when
 * its children are fetched and swapped in. Reload drops the cache and refetches the roots. Accept
 * asks the cache to confirm the selected code: a refusal leads to a warning, a dropped cache and
 * reloaded roots, while success stores the code's id and closes with Ok.
 */
namespace DesktopInterface
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Contracts;
    using Eto.Drawing;
    using Eto.Forms;
    using Resources = Localization.Properties.Resources;
    using static System.String;
    using BillingCodes;

    internal class BillingCodeDialog : BaseDialog
    {
        /// <summary>
        /// Shared text of every placeholder: the localized loading text in parentheses.
        /// </summary>
        private static readonly string loadingItemText = Format("({0})", Resources.BillingCodeDialog_TreeView_BillingCodeLoadingPlaceholder);

        private readonly IBillingCodesCache billingCodesCache;

        private TreeView treeView;

        /// <summary>
        /// Stays zero unless the user accepted a code that the cache confirmed.
        /// </summary>
        public long SelectedBillingCodeId { get; private set; }

        public BillingCodeDialog(IBillingCodesCache billingCodesCache)
        {
            this.billingCodesCache = billingCodesCache;
            SetupDialog();
        }

        private void SetupDialog()
        {
            Icon = Icon.FromResource("DesktopInterface.Resources.TorleTec.ico");
            Title = Resources.BillingCodeDialog_Title;
            ID = "SelectBillingCodeDialog";

            ClientSize = new Size(400, 350);

            SetupControls();
            SetDialogContent(GetContentLayout());

            FirstShown += OnFirstShown;
        }

        private void SetupControls()
        {
            // The placeholder stays until the first load, started from FirstShown, replaces it.
            var treeItems = new TreeItemCollection
                            {
                                CreateLoadingItem()
                            };
            treeView = new TreeView { ID = "TreeView", DataStore = treeItems };
            treeView.Expanded += OnTreeViewExpanded;

            CreateExtraButton(Resources.BillingCodeDialog_ReloadButton_Content, "ReloadButton", OnReloadButtonClicked);
            CreateAcceptButton(Resources.BillingCodeDialog_AcceptButton_Content, OnAcceptButtonClicked);
            CreateCancelButton();
        }

        private static TreeItem CreateLoadingItem()
        {
            return new TreeItem { Text = loadingItemText };
        }

        private Layout GetContentLayout()
        {
            var controlsLayout = new TableLayout();
            controlsLayout.Rows.Add(new TableRow(new TableCell(treeView, true)) { ScaleHeight = true });
            return controlsLayout;
        }

        private void OnFirstShown(object sender, EventArgs e)
        {
            // Not awaited. RunInBackground catches and reports its own failures, and the controls
            // stay enabled during this first load.
            RunInBackground(async () => { await ReloadRoots().ConfigureAwait(false); });
        }

        private async Task ReloadRoots()
        {
            // Awaited without ConfigureAwait(false), so the tree updates below resume on the
            // captured context.
            var roots = await billingCodesCache.GetRoots();
            // Select is lazy, so the items are created when AddRange enumerates them.
            var treeItems = roots.Select(ToTreeItem);
            var treeStore = (TreeItemCollection)treeView.DataStore;
            treeStore.Clear();
            treeStore.AddRange(treeItems);
            treeView.RefreshData();
            // Selects the first root, or nothing when the cache returned no roots.
            treeView.SelectedItem = treeStore.FirstOrDefault();
            treeView.Focus();
        }

        private static TreeItem ToTreeItem(BillingCode billingCode)
        {
            // Key holds the id as text. IsLoaded starts false and is set once the children have
            // been fetched.
            var treeItem = new BillingCodeNode
                           {
                               Text = billingCode.Code,
                               Key = billingCode.Id.ToString(),
                               BillingCode = billingCode,
                               Expanded = false,
                               IsLoaded = false
                           };

            // A placeholder child gives the node an expand arrow before its real children are
            // known.
            if (billingCode.HasChildren)
            {
                treeItem.Children.Add(CreateLoadingItem());
            }

            return treeItem;
        }

        private void OnReloadButtonClicked(object sender, EventArgs eventArgs)
        {
            RunActionInBackground(async () =>
                                  {
                                      // The cache is dropped before the roots are fetched again.
                                      billingCodesCache.Drop();
                            await ReloadRoots().ConfigureAwait(false);
                                  },
                Resources.BillingCodeDialog_Message_ErrorDuringReload);
        }

        private void OnAcceptButtonClicked(object sender, EventArgs eventArgs)
        {
            RunActionInBackground(async () =>
                                  {
                                      // If nothing is selected, or the placeholder is selected,
                                      // the cast yields null and accept does nothing.
                                      var selectedItem = treeView.SelectedItem as BillingCodeNode;
                             if (selectedItem != null) {
                                 var selectionResult =
                                     await billingCodesCache.SelectCode(selectedItem.BillingCode).ConfigureAwait(true);

                                 if (!selectionResult) {
                                     MessageBox.Show(
                                         this,
                                         Resources.BillingCodeDialog_Message_BillingCodesProbablyOutOfDate,
                                         MessageBoxType.Warning);
                                     billingCodesCache.Drop();
                                     await ReloadRoots().ConfigureAwait(false);
                            } else {
                                          // The id is recorded before Close so the caller can read
                                          // it after the dialog returns Ok.
                                          SelectedBillingCodeId = selectedItem.BillingCode.Id;
                                          Close(DialogResult.Ok);
                                      }
                        }
                                  },
                Resources.BillingCodeDialog_Message_ErrorDuringSelection);
        }

        private void OnTreeViewExpanded(object sender, TreeViewItemEventArgs args)
        {
            RunInBackground(async () =>
                            {
                                   // Placeholder items are plain TreeItems, so expanding anything
                                   // other than a code node is ignored.
                                   var treeItem = args.Item as BillingCodeNode;
                                   if (treeItem == null)
                                   {
                                       return;
                                   }

                                   // Fetched on every expansion. IsLoaded is set but not checked
                                   // here, so collapsing and expanding again refetches and
                                   // rebuilds the children.
                                   var children = await billingCodesCache.GetChildren(treeItem.BillingCode);
                                   treeItem.Children.Clear();
                                   treeItem.Children.AddRange(children.Select(ToTreeItem));
                                   treeItem.IsLoaded = true;

                                   // RefreshItem redraws only this node with its new children.
                                   treeView.RefreshItem(treeItem);
                            });
        }


        /// <summary>
        /// Tree item that carries the billing code it shows, so the handlers can get from a
        /// selected or expanded item back to its code.
        /// </summary>
        internal class BillingCodeNode : TreeItem
        {
            public BillingCode BillingCode { get; set; }

            public bool IsLoaded { get; set; }
        }
    }
}
