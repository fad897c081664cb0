/*
 * Listener interfaces, each with one callback for data, error or device events that takes the
 * sender and event arguments.
 */
namespace RENBEREN.Device.Events
{
    public interface DataListener
    {
        void DataEventOccurred(object sender, DataEventArgs e);
    }

    public interface ErrorListener
    {
        void ErrorEventOccurred(object sender, ErrorEventArgs e);
    }

    public interface DeviceEventListener
    {
        void DeviceEventOccurred(object sender, DeviceEventArgs e);
    }
}
