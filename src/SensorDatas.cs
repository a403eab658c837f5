using System.Collections.ObjectModel;

namespace GBS_SSI_BT_Configurator
{
    // One row of the sensor information list: a label and its value.
    public class SensorData
    {
        private string label;
        private string value;

        public SensorData(string label, string value)
        {
            this.label = label;
            this.value = value;
        }

        // The list has no template, so a row shows this text, for example "FIRMWARE: 3".
        public override string ToString()
        {
            return label + " " + value;
        }
    }

    // The sensor information list that the Main tab's ListView is bound to.
    public class SensorDatas : ObservableCollection<SensorData>
    {
    }
}
