/*
 * Translates the WPF user interface using a semicolon-separated language table that is loaded from
 * languagesRemoteControl.csv into a static DataTable. Each row has a Key column, matched against a
 * control's name with its first three characters removed, plus "<language>_T" text and
 * "<language>_H" tooltip columns. ReadLanguagesFile must run first, since the constructor,
 * TranslateLogin and getTranslateValue all use the table it loads. Creating a Translator walks the
 * main window's visual tree and sets the header or content of named controls, combo box and list
 * view items, data grid column headers and two item lists. TranslateLogin does the same for the
 * login window's controls.
 */
using LumenWorks.Framework.IO.Csv;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SP13RemoteControl
{
    class Translator
    {
        /// <summary>
        /// Shared table filled by ReadLanguagesFile; null until that runs.
        /// </summary>
        static DataTable dt;
        /// <summary>
        /// Translation happens in the constructor, so each new instance re-applies the current
        /// language to the given window.
        /// </summary>
        public Translator(MainWindow mainWindowObject, MainWindowData mainWindowData)
        {
            TranslateControls(dt, RunSP13RemoteControl.getLanguage, mainWindowObject, mainWindowData);
        }

        public static void TranslateLogin(Login loginWindow)
        {
            // Unnamed controls are not skipped here, but SetControlTranslation ignores names of
            // three characters or fewer anyway.
            IEnumerable<Control> allChildren = FindVisualChildren<Control>(loginWindow);
            foreach (Control control in allChildren)
            {
                // if control.name found in list, find translation and set value
                SetControlTranslation(control, RunSP13RemoteControl.getLanguage, dt);
            }
        }
        public static DataTable ReadLanguagesFile()
        {
            string assemblyFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            // The first row is a header and fields are split on ';'. The file must sit next to the
            // executable; disposing the reader closes the stream.
            using (var csv = new CsvReader(new StreamReader(assemblyFolder + @"\languagesRemoteControl.csv"), true, ';'))
            {
                // Each call replaces the shared table, so later lookups see the freshly read file.
                dt = new DataTable();
                dt.Load(csv);
            }
            return dt;
        }

        /// <summary>
        /// Works on the table and language passed in: first the MyHashItem lists, then every named
        /// control, then every data grid.
        /// </summary>
        private void TranslateControls(DataTable dt, string language, MainWindow mainWindowObject, MainWindowData mainWindowData)
        {
            IEnumerable<Control> allChildren = FindVisualChildren<Control>(mainWindowObject);
            IEnumerable<DataGrid> allChildrenDg = FindVisualChildren<DataGrid>(mainWindowObject);

            TranslateList(mainWindowData.DefinitionList, language, dt);
            TranslateList(mainWindowData.TypesList, language, dt);
            foreach (Control control in allChildren)
            {
                // if control.name found in list, find translation and set value
                if(control.Name == "")
                {
                    continue;
                }
                // Matching is on the exact runtime type name, so a class derived from ComboBox or
                // ListView is not handled here; the foreach casts each item to the container type.
                if (control.GetType().Name == "ComboBox")
                {
                    ComboBox combobox = (ComboBox)control;
                    if (combobox.HasItems)
                    {
                        foreach (ComboBoxItem cmi in combobox.Items)
                            SetControlTranslation(cmi, language, dt);
                    }
                }
                if(control.GetType().Name == "ListView")
                {
                    ListView lv = (ListView)control;
                    if (lv.HasItems)
                    {
                        foreach(ListViewItem lvi in lv.Items)
                            SetControlTranslation(lvi, language, dt);
                    }
                }
                SetControlTranslation(control, language, dt);
            }
            foreach (DataGrid dg in allChildrenDg)
            {
                foreach(var col in dg.Columns)
                {
                    SetDataGridColumnTranslation(col, language, dt);
                }
                // Any open cell edit is committed first, because Items.Refresh is not allowed
                // while an edit transaction is in progress.
                dg.CommitEdit();
                dg.Items.Refresh();
            }
        }

        /// <summary>
        /// Depth-first and lazy: each child is yielded before its own descendants, nothing is
        /// walked until the result is enumerated, and a null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Sets each item's HashValue from the translation column of the row keyed by HashKey
        /// without its first three characters, so "abcZone" looks up "Zone". Keys of three
        /// characters or fewer, or with no row, keep their value; an empty translation falls back
        /// to the whole HashKey.
        /// </summary>
        public static void TranslateList(ObservableCollection<MyHashItem> list, string language, DataTable dt)
        {
            string controlName;
            DataRow[] dr;
            string colName;
            foreach (MyHashItem item in list)
            {
                if (item.HashKey != null && item.HashKey.Length > 3)
                {
                    controlName = "Key = '" + item.HashKey.Substring(3) + "'";    // remove indicator of object from controlname
                    dr = dt.Select(controlName);
                    if (dr.Length > 0)
                    {
                        colName = language + "_T";
                        item.HashValue = dr[0][colName].ToString();
                        if (item.HashValue == "")
                        {
                            item.HashValue = item.HashKey;
                        }
                    }
                }
                
            }
        }
        /// <summary>   Sets a control translation.   </summary>
        /// <param name="control">  The control. </param>
        /// <param name="language"> The language. </param>
        /// <param name="dt">       The data table. </param>
        public static void SetControlTranslation(Control control, string language, DataTable dt)
        {
            // Only names longer than three characters give a key; a control named "btnRefresh"
            // looks up key "Refresh".
            if (control.Name != null && control.Name.Length > 3)
            {
                string ctype = control.GetType().Name;
                if (ctype == "ScrollBar" || ctype == "ScrollViewer" || ctype == "Thumb")    // ignore Scrollbars
                    return;

                string controlName = "Key = '" + control.Name.Substring(3) + "'";    // remove indicator of object from controlname
                DataRow[] dr = dt.Select(controlName);
                if (dr.Length > 0)
                {
                    string colTranslationName = language + "_T";
                    string colTooltipName = language + "_H";
                    // The tooltip cell is applied only when it has text; a DBNull cell converts to
                    // an empty string and is skipped.
                    if (dr[0][colTooltipName].ToString().Length > 0)
                    {
                        control.ToolTip = dr[0][colTooltipName].ToString();
                    }

                    // The three type lists are disjoint, so at most one branch assigns the cell to
                    // Header or Content.
                    List<string> htCtrlCont = new List<string> { "GroupBox", "TabItem"};
                    if (htCtrlCont.Contains(ctype))
                    {
                        HeaderedContentControl c = (HeaderedContentControl)control;
                        c.Header = dr[0][colTranslationName];
                        // The cast checks that the cell held text; a DBNull cell cannot be cast to
                        // string, so the header and tooltip show the "?name?" marker instead.
                        try
                        {
                            string s = (string)c.Header;
                        }
                        catch
                        {
                            c.Header = "?" + control.Name + "?";
                            c.ToolTip = "?" + control.Name + "?";
                        }
                    }
                    // note: ListViewItem is removed from list, otherwise header and content update overwriting each other for the same control.
                    // ListViewItem has to be the content, sort with header dit not have influence whereas content sort does!!
                    List<string> collCtrlCont = new List<string> { "MenuItem", "TreeViewItem" };
                    if (collCtrlCont.Contains(ctype))
                    {
                        HeaderedItemsControl c = (HeaderedItemsControl)control;
                        c.Header = dr[0][colTranslationName];
                        try
                        {
                            string s = (string)c.Header;
                        }
                        catch
                        {
                            c.Header = "?" + control.Name + "?";
                            c.ToolTip = "?" + control.Name + "?";
                        }
                    }
                    List<string> ctrlCont = new List<string> { "Button", "Label", "CheckBox", "ComboBoxItem", "ListViewItem"}; // these controls can be found with allchildren
                    if (ctrlCont.Contains(ctype))
                    {
                        ContentControl c = (ContentControl)control;
                        c.Content = dr[0][colTranslationName];

                        try
                        {
                            string s = (string)c.Content;
                        }
                        catch
                        {
                            c.Content = "?" + control.Name + "?";
                            c.ToolTip = "?" + control.Name + "?";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses reflection to read a Name and set a Header on the column, whatever its concrete
        /// type.
        /// </summary>
        public static void SetDataGridColumnTranslation(DataGridColumn col, string language, DataTable dt)
        {
            Type type = col.GetType();
            // A DataGridColumn has no Name property of its own, so a column type without one is
            // skipped when nameProperty is null.
            PropertyInfo nameProperty = type.GetProperty("Name");
            PropertyInfo headerProperty = type.GetProperty("Header");

            if (nameProperty == null || headerProperty == null)
                return;

            string name = nameProperty.GetValue(col, null).ToString();

            if (string.IsNullOrEmpty(name) || name.Length < 3)
                return;

            string controlName = "Key = '" + name.Substring(3) + "'";    // remove indicator of object from controlname
            DataRow[] dr = dt.Select(controlName);
            // A missing row or an empty (DBNull) cell shows the "?name?" marker.
            if (dr.Length == 0 || dr[0][language + "_T"] == DBNull.Value)
            {
                headerProperty.SetValue(col, "?" + name + "?", null);
            }
            else
                headerProperty.SetValue(col, dr[0][language + "_T"], null);
        }

        public static DataTable get_dt
        { get { return dt; } }

        /// <summary>
        /// Scans every row, comparing the first column with controlName, and returns the language's
        /// "_T" cell of the last matching row, or an empty string when none matches; Refresh uses
        /// it for state keys that are not control names.
        /// </summary>
        public static string getTranslateValue(string language, string controlName)
        {
            string translation = "";
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                var ctrl = (string)dt.Rows[i][0];
                if (ctrl == controlName)
                {
                    string l = language + "_T";
                    translation = (string)dt.Rows[i][l];
                }
            }
            return translation;
        }
    }
}
