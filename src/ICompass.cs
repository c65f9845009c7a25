/*
 * Compass contract: angle, validity flag, and start, stop, reset controls.
 */
namespace CompassHTC
{
    public interface ICompass
    {
        double Angle { get; }
        bool IsValid { get; }
        void Start();
        void Stop();
        void Reset();
    }
}
