/*
 * Declares a performance metric that adds nothing to what PerformanceMetricBase provides.
 */
namespace NinjaTrader.NinjaScript.PerformanceMetrics
{
	public class PerformanceMetric : PerformanceMetricBase
	{
	}
}
