using System.Threading.Tasks;
using EasyAnalyzerGateway.Core.Models;

namespace EasyAnalyzerGateway.Core.Data
{
    /// <summary>
    /// Журнал результатов анализов и обмена с адаптером шлюза.
    /// </summary>
    public interface IAnalysisResultRepository
    {
        Task SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId,
            string analyzerMessage, string sentMessage, string ackMessage);
    }
}
