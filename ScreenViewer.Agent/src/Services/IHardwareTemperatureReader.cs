/*
 * Contract for a synchronous call that returns one HardwareTemperatureReading per read.
 */
namespace ScreenViewer.Agent.Services
{
    public interface IHardwareTemperatureReader
    {
        HardwareTemperatureReading Read();
    }
}
