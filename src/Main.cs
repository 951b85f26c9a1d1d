/*
 * Opens a named form as an MDI child of a host window. The incoming connection string is first
 * rewritten to drop its provider entry and point the catalog at master. If a child with the same
 * name is already open, it is brought forward and reused. Otherwise the form is created by
 * reflection, with the rewritten string passed to its constructor.
 */
using System;
using System.Windows.Forms;

namespace U8DBTool
{
    public class Main
    {
        /// <summary>
        /// Filled by GetConnectString before each form is created.
        /// </summary>
        private string _cnString = "";

        /// <summary>
        /// The portal's call: opens the screen named strfrmName (its class name) as a maximized MDI
        /// child of pForm, on the login's connection string ufdbName, or brings it forward if open.
        /// </summary>
        public void Open(string ufdbName, Form pForm, string strfrmName)
        {
            GetConnectString(ufdbName);
            if (CheckForm(pForm, strfrmName)) return;
            // Throws if no type named "U8DBTool." plus the name exists; the form needs a
            // constructor taking one string.
            Form form = (Form)Activator.CreateInstance(GetType().Assembly.GetType("U8DBTool." + strfrmName, true), _cnString);
            form.MdiParent = pForm;
            form.WindowState = FormWindowState.Maximized;
            form.Show();
        }

        private void GetConnectString(string ufdbName)
        {
            string[] sList = ufdbName.Split(";".ToCharArray());
            for(int i = 0; i < sList.Length; i++)
            {
                if (sList[i].ToLower().Trim().StartsWith("provider"))
                { 
                   // The provider entry is blanked rather than removed, so "Provider=X;Data
                   // Source=s;Initial Catalog=db" becomes ";Data Source=s;Initial Catalog=master".
                   sList[i] = "";
                }
                if (sList[i].ToLower().Trim().StartsWith("initial catalog"))
                {
                    sList[i] = "Initial Catalog=master";
                }
            }
            _cnString = string.Join(";", sList);
        }

        private bool CheckForm(Form pForm,string strfrmName)
        {
            foreach (Form item in pForm.MdiChildren)
            {
                // Matches on the child's Name property, with an exact, case-sensitive comparison.
                if (item.Name== strfrmName)
                {
                    item.Activate();
                    item.Show();
                    item.WindowState = FormWindowState.Maximized;
                    return true;
                }
            }
            return false;

        }
    }
}
