/*
 * Keeps the zone and output rows in step with the lists held by RunSP13RemoteControl.refresh,
 * where a value of 1 marks a zone bypassed or an output on. setInitialData builds fresh rows
 * through setRows and enables both write buttons. setData later either updates the existing rows
 * in place or, when a count has changed, rebuilds them through setRows. Both methods end by
 * writing the system status label from the same refresh object.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SP13RemoteControl
{
    /// <summary>
    /// Data context of the main window: the zone and output rows built from the last
    /// GET_DEVICE_STATUS reply, and the lists that Translator translates.
    /// </summary>
    public class MainWindowData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public List<Zones> ZonesList { get; set; }
        public List<Outputs> OutputsList { get; set; }
        public ObservableCollection<MyHashItem> DefinitionList { get; set; }
        public ObservableCollection<MyHashItem> TypesList { get; set; }

        public MainWindowData()
        {
            ZonesList = new List<Zones>();
            OutputsList = new List<Outputs>();
            DefinitionList = new ObservableCollection<MyHashItem>();
            TypesList = new ObservableCollection<MyHashItem>();
        }

        public void setInitialData()
        {
            setRows();
            Globals.main.btnWriteZone.IsEnabled = true;
            Globals.main.btnWriteOutput.IsEnabled = true;
            Globals.main.lblSystemStatus.Content = RunSP13RemoteControl.refresh.getSystemStatus;
        }

        public void setData()
        {
            // Rows the user has edited and not written yet are left as they are.
            if (!Globals.main.getChangedControlValues)
            {
                List<int> zones = RunSP13RemoteControl.refresh.getZonesList;
                List<int> outputs = RunSP13RemoteControl.refresh.getOutputsList;
                // Updating by index needs equal lengths: with 4 zones read against 3 rows the loop
                // would index past the end, so any count change rebuilds both lists.
                if (zones.Count != ZonesList.Count || outputs.Count != OutputsList.Count)
                {
                    setRows();
                }
                else
                {
                    // Any value other than 1 reads as false, so a zone value of 2 shows as not
                    // bypassed.
                    for (int i = 0; i < zones.Count; i++)
                        ZonesList[i].Bypassed = zones[i] == 1;
                    for (int i = 0; i < outputs.Count; i++)
                        OutputsList[i].OutputOn = outputs[i] == 1;
                }
            }
            // The status label is updated even while user edits hold back the rows.
            Globals.main.lblSystemStatus.Content = RunSP13RemoteControl.refresh.getSystemStatus;
        }

        private void setRows()
        {
            List<Zones> zonesList = new List<Zones>();
            foreach (int zone in RunSP13RemoteControl.refresh.getZonesList)
                zonesList.Add(new Zones { Bypassed = zone == 1 });
            List<Outputs> outputsList = new List<Outputs>();
            foreach (int output in RunSP13RemoteControl.refresh.getOutputsList)
                outputsList.Add(new Outputs { OutputOn = output == 1 });
            // Both lists are filled completely before they are swapped in, so the properties never
            // hold a half-built list.
            ZonesList = zonesList;
            OutputsList = outputsList;
            // The grids bind to the lists themselves, so they are told that new lists stand there.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("ZonesList"));
                PropertyChanged(this, new PropertyChangedEventArgs("OutputsList"));
            }
        }
    }
}
