/*
 * Runs a window over an offline OID pool stored in a folder the user picks. The folder path comes
 * from the Location box or a folder dialog, is saved in the application settings, and each change
 * reopens the pool. The pool's reserved ranges, keyed by prefix, fill the prefix list, and
 * selecting a prefix fills the prefix boxes of the action tabs. The create, remove, get and put
 * handlers call the pool and then rebind the list so it shows the changes. Going back to the first
 * tab of the tab control closes the range files and drops the pool, and any other tab reopens it
 * if it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using System.Resources;


using Microsoft.Win32;

using IxvoNex;

namespace MIVIRA
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Folder passed to every CLbStandardOidPool constructor here; it is set only by
        /// Location_TextChanged, so it is still null when the constructor calls InitOidPool.
        /// </summary>
        private System.String mLocation;
        /// <summary>
        /// Shared default settings; StorageLocation holds the folder and is written to disk on each
        /// Location change.
        /// </summary>
        private MIVIRA.Properties.Settings mSettings;
        /// <summary>
        /// Current pool. It is null after the first tab is selected, until another tab or NewOK
        /// reopens it.
        /// </summary>
        private CLbStandardOidPool mOidPoolOffLine;

        public MainWindow()
        {
            mSettings = MIVIRA.Properties.Settings.Default;


            InitializeComponent();
            // The handler is attached after InitializeComponent, because the list control does not
            // exist before it.
            this.ListMasterPrefix.SourceUpdated += new System.EventHandler<System.Windows.Data.DataTransferEventArgs>(ListMasterPrefix_SourceUpdated);
            ListMasterPrefix.IsSynchronizedWithCurrentItem = true;
            InitOidPool();
        }

        private void InitOidPool()
        {
            // Skips all work while the list control has not been created yet.
            if(ListMasterPrefix != null)
            {
                try
                {
                    // Closes the old pool's range files first, so the new pool on the same folder
                    // can open them.
                    ReleaseOidPool();
                    mOidPoolOffLine = new CLbStandardOidPool(mLocation);
                    ListMasterPrefix.ItemsSource = mOidPoolOffLine.mReservedRanges;
                    ListMasterPrefix.IsSynchronizedWithCurrentItem = true;

                    if (ListMasterPrefix.Items.Count > 0)
                    {
                        ListMasterPrefix.SelectedIndex = 0;
                    }
                }
                catch (Exception theException)
                {
                    // A pool that cannot be opened ends the window after the message.
                    MessageBox.Show(theException.Message);
                    this.Close();
                }
            }
        }

        private void Location_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder "<empty>" is swapped for the saved folder. Setting Text raises this
            // handler again with the real path, which then stores it and reopens the pool, so the
            // pool is opened twice in that case.
            if(((TextBox)(sender)).Text == "<empty>")
            {
                Location.Text = mSettings.StorageLocation;
            }
            else
            {
                mLocation = ((TextBox)(sender)).Text;
                mSettings.StorageLocation = ((TextBox)(sender)).Text;
            }
            // This runs on every keystroke, so each partial path typed is saved and tried as a
            // pool location.
            mSettings.Save();
            InitOidPool();
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog aFolderDialog = new System.Windows.Forms.FolderBrowserDialog();

            // Show the FolderBrowserDialog.
            System.Windows.Forms.DialogResult aResult = aFolderDialog.ShowDialog();

            // Cancel leaves the location unchanged. OK sets Location.Text, and
            // Location_TextChanged then saves the folder and reopens the pool.
            if (aResult == System.Windows.Forms.DialogResult.OK)
            {
                String aNewLocation = aFolderDialog.SelectedPath;
                Location.Text = aNewLocation;
            }
        }

        private void TabMain_SelectionChanged_1(object sender, SelectionChangedEventArgs e)
        {
            TabControl aTab = (TabControl)(sender);
            // Any tab after the first needs the pool. It is created only when missing, so ranges
            // already loaded are not reread.
            if(aTab.SelectedIndex > 0)
            {
                if(mOidPoolOffLine == null)
                {
                    mOidPoolOffLine = new CLbStandardOidPool(mLocation);
                    ListMasterPrefix.ItemsSource = mOidPoolOffLine.mReservedRanges;
                    ListMasterPrefix.IsSynchronizedWithCurrentItem = true;

                    if (ListMasterPrefix.Items.Count > 0)
                    {
                        ListMasterPrefix.SelectedIndex = 0;
                    }

                }
            }
            else
            {
                // Leaving for the first tab closes the range files, and clearing ItemsSource keeps
                // the list from showing ranges of a closed pool.
                ReleaseOidPool();
                mOidPoolOffLine = null;
                ListMasterPrefix.ItemsSource = null;
            }
        }

        /// <summary>
        /// Closes the .range files of the pool about to be dropped; each stays held without
        /// sharing until then, so a new pool on the same folder could not open it.
        /// </summary>
        private void ReleaseOidPool()
        {
            if (mOidPoolOffLine != null)
            {
                foreach (CLbStandardOidPool.tReserved r in mOidPoolOffLine.mReservedRanges.Values)
                {
                    r.Dispose();
                }
            }
        }

        private void ListMasterPrefix_SourceUpdated(object sender, DataTransferEventArgs e)
        {
            // SourceUpdated only reaches this handler from bindings that set
            // NotifyOnSourceUpdated.
            string anOutput = "hallo";
            MessageBox.Show(anOutput);


        }

        private void ListMasterPrefix_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            System.Windows.Controls.ListBox aListBox = (System.Windows.Controls.ListBox)sender;
            if (aListBox.SelectedItem != null)
            {
                // The list items are the pool's dictionary entries, because ItemsSource is the
                // dictionary itself.
                KeyValuePair<String, CLbStandardOidPool.tReserved> anEntry = (KeyValuePair<String, CLbStandardOidPool.tReserved>)aListBox.SelectedItem;


                // An entry without a URL is a local range, so only New and Remove stay usable. Get
                // and Put and their OK buttons need a server URL.
                if (String.IsNullOrEmpty(anEntry.Value.mUrl))
                {
                    TabNew.IsEnabled = true;
                    TabRemove.IsEnabled = true;
                    TabGet.IsEnabled = false;
                    TabPut.IsEnabled = false;
                    GetOK.IsEnabled = false;
                    PutOK.IsEnabled = false;
                }
                else
                {
                    TabNew.IsEnabled = true;
                    TabRemove.IsEnabled = true;
                    TabGet.IsEnabled = true;
                    TabPut.IsEnabled = true;
                    GetOK.IsEnabled = true;
                    PutOK.IsEnabled = true;
                }
                // The same prefix goes to the Remove, Get and Put tabs, so their OK handlers read
                // it from their own boxes.
                RemPrefix.Text = anEntry.Value.mPrefix;
                GetPrefix.Text = anEntry.Value.mPrefix;
                PutPrefix.Text = anEntry.Value.mPrefix;

            }
        }

        private void NewOK_Click(object sender, RoutedEventArgs e)
        {
            String aPrefix = NewPrefix.Text;
            String aUrl = NewUrl.Text;
            String aStartPostfix = NewStartPostfix.Text;
            String aEndPostfix = NewEndPostfix.Text;

            // A prefix always needs either a URL or both postfixes. If neither is given, nothing
            // is created and the method still falls through to reset the tabs.
            if(!String.IsNullOrEmpty(aPrefix) && (!String.IsNullOrEmpty(aUrl) || (!String.IsNullOrEmpty(aStartPostfix) && !String.IsNullOrEmpty(aEndPostfix))))
            {
                // Postfixes are lowercased before the length check and before they are stored, so
                // "ABCDEFGH" is stored as "abcdefgh".
                aStartPostfix = aStartPostfix.ToLower();
                aEndPostfix = aEndPostfix.ToLower();
                // The prefix must be exactly 8 characters, and without a URL both postfixes too;
                // a server prefix gets its postfixes from the server. The text boxes cap input at
                // 8, so this only rejects shorter entries, e.g. "abc" gives the message.
                if (aPrefix.Length != 8 || (String.IsNullOrEmpty(aUrl) && (aStartPostfix.Length != 8 || aEndPostfix.Length != 8)))
                {
                    MessageBox.Show("prefix and postfix need to contain exactly 8 characters each");
                    return;
                }
                else
                {
                    // Selecting the New tab drops the pool, so it is opened again here.
                    if (mOidPoolOffLine == null)
                    {
                        mOidPoolOffLine = new CLbStandardOidPool(mLocation);
                    }
                    // checkPrefix returns true for a prefix the pool already knows, which goes to
                    // the "prefix already known" branch.
                    if( mOidPoolOffLine.checkPrefix(aPrefix) == false)
                    {
                        if (mOidPoolOffLine.createPrefix(aPrefix, aUrl) == true)
                        {
                            if (String.IsNullOrEmpty(aUrl))
                            {
                                try
                                {
                                    // Only a local prefix gets its range here. If putRange throws,
                                    // the prefix created just before stays in the pool without a
                                    // range.
                                    mOidPoolOffLine.putRange(aPrefix, aStartPostfix, aEndPostfix);
                                }
                                catch (Exception theException)
                                {
                                    MessageBox.Show(theException.Message);
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("error saving prefix - check if storage path exists!");
                        }

                        // Assigning the same dictionary again would not change the property, so
                        // setting it to null first makes the list read the entries anew.
                        ListMasterPrefix.ItemsSource = null;
                        ListMasterPrefix.ItemsSource = mOidPoolOffLine.mReservedRanges;  
                    }
                    else
                    {
                        MessageBox.Show("prefix already known");
                        return;
                    }
                }

            }
            // The validation-failure and duplicate-prefix branches return before this, so only
            // those leave the tab state as it is.
            TabAction.Items.MoveCurrentToFirst();
        }


        private void NewUrl_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            // When a URL is typed, the postfix boxes are disabled but keep their text. NewOK
            // ignores that text while the URL is set.
            if(String.IsNullOrEmpty(NewUrl.Text))
            {
                NewStartPostfix.IsEnabled = true;
                NewEndPostfix.IsEnabled = true;
            }
            else
            {
                NewStartPostfix.IsEnabled = false;
                NewEndPostfix.IsEnabled = false;
            }
        }

        private void RemOK_Click(object sender, RoutedEventArgs e)
        {
            String aPrefix = RemPrefix.Text;
            // With no prefix selected, e.g. once the last one is removed, there is nothing to do.
            if (ListMasterPrefix.SelectedItem == null)
            {
                return;
            }
            // The URL comes from the selected entry and the prefix from RemPrefix, which the
            // selection handler filled from that same entry.
            KeyValuePair<String, CLbStandardOidPool.tReserved> anEntry = (KeyValuePair<String, CLbStandardOidPool.tReserved>)ListMasterPrefix.SelectedItem;
            String anUrl = anEntry.Value.mUrl;
            String aWarning;
            if(String.IsNullOrEmpty(anUrl))
            {
                aWarning = "Prefix: '" + aPrefix + "' and the whole pool of usable Oids will be removed.";
                aWarning += " - Are You shure ?";
            }
            else
            {
                aWarning = "Prefix: '" + aPrefix + "' will be removed from the Server. The pool of free Oids will";
                aWarning += " be returnd to Server: '" + anUrl + "'";
                aWarning += " - Are You shure ?";
            }

            if (MessageBox.Show(aWarning, "", System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.OK)
            {
                try
                {
                    // Postfixes are released before the prefix is deleted. If the release throws,
                    // deletePrefix is skipped and the prefix stays listed.
                    mOidPoolOffLine.releasePostfixes(aPrefix);
                    mOidPoolOffLine.deletePrefix(aPrefix);
                    ListMasterPrefix.ItemsSource = null;
                    ListMasterPrefix.ItemsSource = mOidPoolOffLine.mReservedRanges;
                }
                catch (Exception theException)
                {
                    MessageBox.Show(theException.Message);
                }
            }

            TabAction.Items.MoveCurrentToFirst();
        }

        private void GetOK_Click(object sender, RoutedEventArgs e)
        {
            String aPrefix = GetPrefix.Text;
            String aCount = GetCnt.Text;

            if(!String.IsNullOrEmpty(aPrefix) && !String.IsNullOrEmpty(aCount))
            {
                // lets convert string to int
                try
                {
                    int aNumber = 0;
                    // TryParse also accepts signs, so "-5" reaches allocatePostfix as -5, while
                    // "abc" or an empty number only shows the message.
                    if(Int32.TryParse(aCount, out aNumber))
                    {
                        // The allocated postfixes change the stored range, so the list is rebound
                        // afterwards to show them.
                        mOidPoolOffLine.allocatePostfix(aPrefix, aNumber);
                        ListMasterPrefix.ItemsSource = null;
                        ListMasterPrefix.ItemsSource = mOidPoolOffLine.mReservedRanges;
                    }
                    else
                    {
                        MessageBox.Show("Invalid input for count");
                    }
                }
                catch (Exception theException)
                {
                    MessageBox.Show(theException.Message);
                }
            }

            TabAction.Items.MoveCurrentToFirst();
        }

        private void PutOK_Click(object sender, RoutedEventArgs e)
        {
            String aPrefix = PutPrefix.Text;
            if (!String.IsNullOrEmpty(aPrefix))
            {
                try
                {
                    // Unlike RemOK, the prefix itself is kept here and only its postfixes are
                    // released.
                    mOidPoolOffLine.releasePostfixes(aPrefix);
                    ListMasterPrefix.ItemsSource = null;
                    ListMasterPrefix.ItemsSource = mOidPoolOffLine.mReservedRanges;
                }
                catch (Exception theException)
                {
                    MessageBox.Show(theException.Message);
                }
            }

            TabAction.Items.MoveCurrentToFirst();
        }



    }
}
