/*
 * Holds two receive counters that callers increase one at a time or overwrite together through
 * Update.
 */
namespace AICameraServer
{
    public class StatusInfo
    {
        public int MetaReceiveCount { get; set; }
        public int MetaImageReceiveCount { get; set; }

        public StatusInfo(int metaReceiveCount, int metaImageReceiveCount)
        {
            this.MetaReceiveCount = metaReceiveCount;
            this.MetaImageReceiveCount = metaImageReceiveCount;
        }

        /// <summary>
        /// At int.MaxValue the counter restarts at 1 instead of overflowing, so a reading of 1 can
        /// follow a very large one. AddMetaImageCount wraps the same way.
        /// </summary>
        public void AddMetaCount()
        {
            if (MetaReceiveCount < int.MaxValue)
            {
                MetaReceiveCount++;
            }
            else
            { 
                MetaReceiveCount = 1;
            }
        }

        public void AddMetaImageCount()
        {
            if (MetaImageReceiveCount < int.MaxValue)
            {
                MetaImageReceiveCount++;
            }
            else
            { 
                MetaImageReceiveCount = 1;
            }
        }

        public void Update(int newMetaCount, int newMetaImageCount)
        {
            MetaReceiveCount = newMetaCount;
            MetaImageReceiveCount = newMetaImageCount;
        }
    }
}
