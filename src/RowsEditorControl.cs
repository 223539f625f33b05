using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using MediaFuture.Web.FormInput;

namespace FormPlugin_AffiliatePatient
{
    /// <summary>
    /// Edits a list of items in a Repeater: a row for each loaded item and one blank row to add.
    /// Each row's values are its ID, then the text of its boxes; the values as loaded stay in
    /// ViewState so that changed rows can be told on postback.
    /// </summary>
    public abstract class RowsEditorControl : UserControl
    {
        public class Changes<T>
        {
            public List<T> Added = new List<T>();
            public List<T> Updated = new List<T>();
            public List<T> Deleted = new List<T>();
        }

        protected class Row
        {
            public RepeaterItem Item;
            public int ID;              // 0 for the blank row
            public string[] Values;     // the text of the boxes, in the order of Boxes
            public bool Removed;
            public bool Changed;        // removed, edited, or (the blank row) filled in
        }

        protected abstract Repeater Rows { get; }

        /// <summary>The IDs of a row's text boxes: "txt" and the name of the field, which is "fld" and that name.</summary>
        protected abstract string[] Boxes { get; }

        private List<string[]> Originals
        {
            get { return (List<string[]>)ViewState["Originals"]; }
            set { ViewState["Originals"] = value; }
        }

        protected void LoadRows(IEnumerable<string[]> rows)
        {
            Originals = rows.Concat(new[] { new[] { "0" }.Concat(Boxes.Select(b => "")).ToArray() }).ToList();
            Rows.DataSource = Originals;
            Rows.DataBind();
        }

        private IEnumerable<Row> ReadRows()
        {
            foreach (RepeaterItem item in Rows.Items)
            {
                var original = Originals[item.ItemIndex];
                var row = new Row
                {
                    Item = item,
                    ID = int.Parse(original[0]),
                    Values = Boxes.Select(b => ((TextBox)item.FindControl(b)).Text.Trim()).ToArray(),
                    Removed = ((CheckBox)item.FindControl("chkRemove")).Checked
                };
                row.Changed = row.Removed || !row.Values.SequenceEqual(original.Skip(1).Select(v => v ?? ""));
                yield return row;
            }
        }

        /// <summary>Sorts the changed rows, each made into an item, into the changes.</summary>
        protected TChanges GetChanges<TChanges, T>(Func<Row, T> item) where TChanges : Changes<T>, new()
        {
            var changes = new TChanges();
            foreach (var row in ReadRows().Where(r => r.Changed))
                (row.ID == 0 ? changes.Added : row.Removed ? changes.Deleted : changes.Updated).Add(item(row));
            return changes;
        }

        /// <summary>Checks the named box of each row kept, less a blank row left blank.</summary>
        protected void EnsureFilledIn(FormInputManager manager, string name, string requiredMessage,
            string pattern = null, string patternMessage = null)
        {
            foreach (var row in ReadRows().Where(r => !r.Removed && (r.ID != 0 || r.Changed)))
            {
                manager.EnsureFilledIn((TextBox)row.Item.FindControl("txt" + name), row.Item.FindControl("fld" + name).ClientID,
                    requiredMessage, pattern, patternMessage);
            }
        }
    }
}
