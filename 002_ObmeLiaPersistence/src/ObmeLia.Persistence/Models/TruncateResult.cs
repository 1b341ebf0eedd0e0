namespace ObmeLia.Persistence.Models
{
    public enum TruncateResult
    {
        /// <summary> 
        /// Drop Failed
        /// </summary>
        Failed,

        /// <summary> 
        /// Drop만 성공하고 Create 실패
        /// </summary>
        DropSucceeded,

        /// <summary>
        /// 재생성까지 성공 
        /// </summary>
        FullSuccess
    }
}
