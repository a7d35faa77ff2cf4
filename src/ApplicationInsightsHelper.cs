using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Web;

namespace braneTra.Web
{
    public class ApplicationInsightsHelper
    {
        public static void InitializeApplicationInsights(string key, string companyId)
        {
            // Both values are required; otherwise the active key stays as configured.
            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(companyId))
            {
                TelemetryConfiguration.Active.InstrumentationKey = key;
            }
        }

        /// <summary>
        /// Call once at startup; each call adds another filter and rebuilds the chain.
        /// </summary>
        public static void AddTelemetryProcessor()
        {
            var builder = TelemetryConfiguration.Active.DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            // Every item passes this filter before the rest of the chain, so dropped items never
            // reach later processors or the channel.
            builder.Use((next) => new SuccessfulDependencyFilter(next));
            builder.Build();
        }

        public class SuccessfulDependencyFilter : ITelemetryProcessor
        {
            private ITelemetryProcessor Next { get; set; }

            // next will point to the next TelemetryProcessor in the chain.
            public SuccessfulDependencyFilter(ITelemetryProcessor next)
            {
                this.Next = next;
            }

            public void Process(ITelemetry item)
            {
                // Returning without calling Next drops the item for good.
                if (AzureAIEnabledInCompany(item) == false)
                    return;

                this.Next.Process(item);
            }

            private bool AzureAIEnabledInCompany(ITelemetry item)
            {
                // In this case check if session variables were set. If not then don't report telemetry. (Possible Login or API Call)
                if (HttpContext.Current == null)
                    return false;

                // Check if the CompanyId has been set
                var company = braneTra.Common.Security.GetCompanyName();
                // A company name of Z is treated as no company, so the item is dropped.
                if (company == "Z")
                    return false;

                // Check the instrumentation key. The variable Application Insights is disabled when this key is not present.
                if (string.IsNullOrEmpty(braneTra.Common.Security.GetCookieValue<string>("AzureApplicationInsightsInstrumentationKey")))
                    return false;

                // Read before the type check, but only stored on items that support properties.
                var entityId = braneTra.Common.Security.GetEntityId();

                // Items without a property bag are still sent, just without the company and entity
                // tags.
                ISupportProperties propItem = item as ISupportProperties;

                if (propItem != null)
                {
                    propItem.Properties["CompanyId"] = company;
                    propItem.Properties["EntityId"] = Convert.ToString(entityId);
                }

                return true;
            }
        }
    }
}
