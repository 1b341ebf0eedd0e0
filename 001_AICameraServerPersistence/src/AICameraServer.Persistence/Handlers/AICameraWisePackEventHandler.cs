/*
 * Specializes DbHandler for AICameraWisePackEventModel records, passing the connection factory to
 * the base constructor and adding nothing more.
 */
using AICameraServer.Persistence.Contracts;
using AICameraServer.Persistence.Handlers;
using AICameraServer.Persistence.Models;

namespace AICameraServer.Persistence.Handlers
{
    public class AICameraWisePackEventHandler : DbHandler<AICameraWisePackEventModel>
    {
        public AICameraWisePackEventHandler(IConnectionFactory factory)
            : base(factory)
        {
        }
    }
}
