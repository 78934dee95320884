/*
 * Data shape for one stored deployment log: ids, a creation time, raw log bytes and a company id.
 */
using System;

namespace TelsaVik.MelviRio.EzdService.ToolshedApi
{
    public class DeploymentLog
    {
        public Guid Id { get; set; }
        public Guid OneTouchDeploymentId { get; set; }
        public DateTime Created { get; set; }
        public byte[] Logs { get; set; }
        public Guid CompanyId { get; set; }

    }
}
