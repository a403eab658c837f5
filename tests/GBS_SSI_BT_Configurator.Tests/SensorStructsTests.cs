using System;
using System.IO;
using System.Xml.Serialization;
using GBS_SSI_BT_Configurator;
using Xunit;

public class SensorStructsTests
{
    // File > Save writes USERSETTINGS_STRUCT with XmlSerializer; File > Open reads it back.
    [Fact]
    public void UserSettingsFileIsReadBackWhole()
    {
        USERSETTINGS_STRUCT saved = new USERSETTINGS_STRUCT();
        saved.resolution = 1;
        saved.errorcounter = 3;
        saved.errordata = 16777215;
        saved.coding = (int)SSIDataFormat.GRAY;
        saved.nbit = 25;
        saved.filter = (int)SSIFilter.FILTERGRAD4;
        saved.mode = (int)MeasuringMode.SYNCHRON;
        saved.direction = (int)MeasuringDirection.Reverse;

        XmlSerializer parameterParser = new XmlSerializer(saved.GetType());
        StringWriter writer = new StringWriter();
        parameterParser.Serialize(writer, saved);
        USERSETTINGS_STRUCT loaded = (USERSETTINGS_STRUCT)parameterParser.Deserialize(new StringReader(writer.ToString()));

        Assert.Equal(saved, loaded);
    }

    // The expert report lists the elements of the serialised PARAM_STRUCT, nested ones included.
    [Fact]
    public void ExpertReportCarriesNestedValues()
    {
        PARAM_STRUCT sensorParameter = new PARAM_STRUCT();
        sensorParameter.serialnumber = 4711;
        sensorParameter.modelnumber1_4 = "GBS-";
        sensorParameter.ssi.dataformat.coding = (int)SSIDataFormat.GRAY;
        sensorParameter.bt_adress.Address_l = 305419896;

        XmlSerializer parameterParser = new XmlSerializer(sensorParameter.GetType());
        StringWriter writer = new StringWriter();
        parameterParser.Serialize(writer, sensorParameter);
        string xml = writer.ToString();

        Assert.Contains("<coding>1</coding>", xml);
        Assert.Contains("<Address_l>305419896</Address_l>", xml);
        PARAM_STRUCT loaded = (PARAM_STRUCT)parameterParser.Deserialize(new StringReader(xml));
        Assert.Equal(1, loaded.ssi.dataformat.coding);
        Assert.Equal(305419896, loaded.bt_adress.Address_l);
        Assert.Equal("GBS-", loaded.modelnumber1_4);
    }

    // Expert > COM sends the address combo's index as the address, so each name must stand at
    // the address that the receive code gives it.
    [Fact]
    public void AddressNamesStandAtTheirAddresses()
    {
        Array addresses = Enum.GetValues(typeof(EEPROMData));

        Assert.Equal(48, addresses.Length);
        Assert.Equal(EEPROMData.SSIResolution, addresses.GetValue(0x12));
        Assert.Equal(EEPROMData.BTStatus, addresses.GetValue(0x27));
        Assert.Equal(EEPROMData.ADSlope, addresses.GetValue(0x2F));
    }

    // The sensor information list has no template, so a row shows the label, then the value.
    [Fact]
    public void SensorInformationRowReadsLabelThenValue()
    {
        SensorDatas sensors = new SensorDatas();
        sensors.Add(new SensorData("FIRMWARE:", "3"));

        Assert.Equal("FIRMWARE: 3", sensors[0].ToString());
    }
}
