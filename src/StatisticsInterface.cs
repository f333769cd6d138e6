/// <summary>
/// An analytics backend; StatisticsMgr forwards each call to every backend it holds.
/// </summary>
public interface StatisticsInterface
{
    void Init();

    void LevelAchieved(int lvl);

    void Purchase(string productID, string title, float price, int quantity, string orderId);

    void Login(int uid);

    void GuideStep(int step);

    void ObtainChef(int cid, int chefCnt);

    void AddCustomEvent(string eventName, string paramName, int paramVal);

    bool IsInited();
}
