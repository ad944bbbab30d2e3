namespace CommonLib
{
    /// <summary>
    /// BasicDBClass 實作的資料存取介面
    /// </summary>
    public interface BaseDBI<T>
    {
    }
}
