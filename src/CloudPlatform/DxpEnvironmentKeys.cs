/*
 * Names the environment variables, plus one colon-separated configuration key (KeyVaultUri), that
 * are read to set up hosting and identity on the cloud platform. Each constant is only a key to
 * look up, not the setting's value. Naming follows each source: Turnstile-prefixed custom
 * variables, App Service's WEBSITE_ variables, and AZURE_CLIENT_ID.
 */
using System;

namespace EPiServer.CloudPlatform;

/// <summary>
/// Environment variable key names used for DXP configuration.
/// </summary>
internal static class DxpEnvironmentKeys
{
    // CMS environment instance ID
    public const string CmsInstanceId = "TurnstileEnvironmentInstanceId";

    // Okta client ID
    public const string OktaClientId = "TurnstileOktaClientId";

    // Okta client secret
    public const string OktaClientSecret = "TurnstileOktaClientSecret";

    /// <summary>DXP organization ID.</summary>
    public const string OrganizationId = "TurnstileOrganizationId";

    // CMS Client API key
    public const string ProductApplicationKey = "TurnstileProductApplicationKey";

    // CMS Client API secret
    public const string ProductApplicationSecret = "TurnstileProductApplicationSecret";

    /// <summary>DXP Developer Portal own Instance ID.</summary>
    public const string DeveloperPortalInstanceId = "TurnstileProjectInstanceId";

    // App Service environment variable carrying the App Service / CMS instance name.
    public const string SiteName = "WEBSITE_SITE_NAME";

    /// <summary>App Service instance ID.</summary>
    public const string AzureWebsiteInstanceId = "WEBSITE_INSTANCE_ID";

    // Configuration key for Azure Key Vault URI.
    public const string KeyVaultUri = "episerver:KeyVaultUri";

    // Azure-standard client ID for managed identity authentication.
    public const string AzureClientId = "AZURE_CLIENT_ID";

    /// <summary>
    /// Standard ASP.NET Core variable naming the hosting environment, such as Development or
    /// Production.
    /// </summary>
    public const string EnvironmentName = "ASPNETCORE_ENVIRONMENT";
}
