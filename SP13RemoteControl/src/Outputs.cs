/*
 * Holds one output's on/off state for a grid row. Every set raises PropertyChanged with
 * "OutputOn", even when the value is unchanged.
 */
using System.ComponentModel;

namespace SP13RemoteControl
{
    /// <summary>
    /// One row of the outputs grid.
    /// </summary>
    public class Outputs : INotifyPropertyChanged
    {
        private bool outputOn;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool OutputOn
        {
            get { return outputOn; }
            set
            {
                outputOn = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("OutputOn"));
            }
        }
    }
}
