// Stand-in for the analytics service: it records and sends nothing, and only logs the name of
// each behaviour it is given.
using MovieMaker.GAService.ITF;
using MovieMaker.LogFactory;
using MovieMaker.LogFactory.ITF;

namespace MovieMaker.Stubs
{
    public class GAServiceStub : IGAService
    {
        private readonly ILog m_logger;

        public GAServiceStub(ILog logger)
        {
            m_logger = logger;
        }

        public void RecordBehavior(object behavior)
        {
            m_logger.Log(LogType.Info, "analytics (not sent): " + behavior?.GetType().Name);
        }
    }
}
