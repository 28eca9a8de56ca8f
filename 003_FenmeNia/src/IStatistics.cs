namespace FenmeNia
{
    public interface IStatistics
    {
        void GetSteamStats();
    }
}
