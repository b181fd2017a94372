using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Jalrobex;

namespace PyxisInterface
{
    /// <summary>
    /// Lists the saved instances by name and assigns one to the client. It edits a copy of the
    /// dictionary it was given, so Cancel changes nothing; OK sets pyxisInstanceID to the selected
    /// instance and is only possible with one selected.
    /// </summary>
    public partial class InstanceControl : Form
    {
        public SerializableDictionary<Guid, PyxisData> PyxisDataDictionary = new SerializableDictionary<Guid, PyxisData>();
        public Guid pyxisInstanceID;
        private List<Guid> listedIds = new List<Guid>();

        public InstanceControl(SerializableDictionary<Guid, PyxisData> pyxisDataDictionary, Guid requestedPyxisId, string currentName)
        {
            InitializeComponent();
            // Copies the caller's pairs into this form's own dictionary, so New and Remove never
            // add to or remove from the caller's dictionary.
            foreach (KeyValuePair<Guid, PyxisData> item in pyxisDataDictionary)
                PyxisDataDictionary.TryAdd(item.Key, item.Value);
            pyxisInstanceID = requestedPyxisId;
            CurrentNameLbl.Text = currentName;
            FillInstanceList(requestedPyxisId);
        }

        private void FillInstanceList(Guid selectedId)
        {
            InstanceList.Items.Clear();
            listedIds.Clear();
            foreach (KeyValuePair<Guid, PyxisData> item in PyxisDataDictionary)
            {
                // listedIds keeps each key at the same index as its name in InstanceList, because
                // the list box holds only names.
                listedIds.Add(item.Key);
                InstanceList.Items.Add(item.Value.Name);
            }
            // IndexOf gives -1 for an id not listed (Guid.Empty after Remove), which leaves
            // nothing selected and OK disabled.
            InstanceList.SelectedIndex = listedIds.IndexOf(selectedId);
            btnOk.Enabled = InstanceList.SelectedIndex >= 0;
        }

        private void InstanceList_SelectedIndexChanged(object sender, EventArgs e)
        {
            btnOk.Enabled = InstanceList.SelectedIndex >= 0;
        }

        private void NewBtn_Click(object sender, EventArgs e)
        {
            using (NewInstanceWizard wizard = new NewInstanceWizard(NewNameBox.Text))
            {
                if (wizard.ShowDialog() != DialogResult.OK)
                    return;
                // TryAdd ignores a Guid that is already present; the list then selects the
                // existing entry.
                PyxisDataDictionary.TryAdd(wizard.ReturnPyxisData.PyxisInstanceGuid, wizard.ReturnPyxisData);
                FillInstanceList(wizard.ReturnPyxisData.PyxisInstanceGuid);
            }
        }

        private void RemoveBtn_Click(object sender, EventArgs e)
        {
            if (InstanceList.SelectedIndex < 0)
                return;
            PyxisData removed;
            PyxisDataDictionary.TryRemove(listedIds[InstanceList.SelectedIndex], out removed);
            FillInstanceList(Guid.Empty);
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            // SelectedIndex is at least 0 here, because btnOk is enabled only while an item is
            // selected.
            pyxisInstanceID = listedIds[InstanceList.SelectedIndex];
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void cancelBtn_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }
    }
}
