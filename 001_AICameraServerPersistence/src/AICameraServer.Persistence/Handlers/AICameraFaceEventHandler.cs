/*
 * Specializes DbHandler for AICameraFaceEventModel records, passing the connection factory to the
 * base constructor and adding nothing else.
 */
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;

namespace AICameraServer.Persistence.Handlers
{
    public class AICameraFaceEventHandler : DbHandler<AICameraFaceEventModel>
    {
        public AICameraFaceEventHandler(IConnectionFactory factory)
            : base(factory)
        {
        }
    }
}
