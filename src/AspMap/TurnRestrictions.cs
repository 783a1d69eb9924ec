/*
 * Wraps a native ICTurnRestrictions pointer, either adopted from the caller or left to
 * CreateIntObj, and calls ReleaseNative when disposing is false.
 */
namespace AspMap
{
    public partial class TurnRestrictions
    {
        unsafe internal ICTurnRestrictions* m_pIntObj;
        unsafe internal TurnRestrictions(ICTurnRestrictions* pIntObj)
        {
            m_pIntObj = pIntObj;
        }
        public TurnRestrictions()
        {
            CreateIntObj();
        }
        private void Init()
        {
        }
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                ReleaseNative();
            }
        }
    }
}
