/*
 * Gets Office 365 calendar access tokens through MSAL, either by interactive sign-in or silently
 * from a token cache kept in an Office365Credentials object, and writes each result back into that
 * object. RefreshTokenSilentlyAsync copies the stored cache bytes into serializedTokenCache.
 * BeforeAccessNotification loads those bytes into each new client's cache, and
 * AfterAccessNotification copies changes back into the same field. SetGlobalCredentials then
 * persists the field. Interactive sign-in runs when the caller asks for it or when MSAL reports
 * that user interaction is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365Authentication
{
	private readonly Office365Credentials credentials;

	private byte[] serializedTokenCache;

	private const string MsalV3Format = "MsalV3";

	public Office365Authentication(Office365Credentials globalCredentials)
	{
		credentials = globalCredentials;
	}

	public async Task AuthenticateAsync()
	{
		IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create("00000000-0000-0000-0000-000000000000").WithRedirectUri("http://localhost").Build();
		publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
		string[] scopes = new[] { "https://outlook.office.com/Calendars.ReadBasic" };
		AuthenticationResult authenticationResult = await publicClientApplication.AcquireTokenInteractive(scopes).ExecuteAsync();
		credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, MsalV3Format);
	}

	public async Task RefreshTokenSilentlyAsync(bool shouldAuthenticate)
	{
		try
		{
			// Loaded first because both the before-access handler and AuthenticateAsync read this
			// field.
			serializedTokenCache = credentials.SerializedTokenCache;
			if (shouldAuthenticate)
			{
				await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			IPublicClientApplication publicClientApplication = PublicClientApplicationBuilder.Create("00000000-0000-0000-0000-000000000000").WithRedirectUri("http://localhost").Build();
			// Registered before GetAccountsAsync so the stored cache is deserialized and its
			// accounts become visible to the lookup.
			publicClientApplication.UserTokenCache.SetBeforeAccess(BeforeAccessNotification);
			IEnumerable<IAccount> accounts = await publicClientApplication.GetAccountsAsync().ConfigureAwait(continueOnCapturedContext: false);
			publicClientApplication.UserTokenCache.SetAfterAccess(AfterAccessNotification);
			string[] scopes = new[] { "https://outlook.office.com/Calendars.ReadBasic" };
			// Uses the first cached account; with an empty cache this is null and MSAL raises
			// MsalUiRequiredException, which the catch turns into interactive sign-in.
			AuthenticationResult authenticationResult = await publicClientApplication.AcquireTokenSilent(scopes, accounts.FirstOrDefault()).ExecuteAsync();
			credentials.SetGlobalCredentials(authenticationResult, serializedTokenCache, MsalV3Format);
			publicClientApplication = null;
		}
		catch (Exception ex)
		{
			// UI-required failures fall back to interactive sign-in; every other exception is
			// logged and rethrown.
			if (ex is MsalUiRequiredException)
			{
				await AuthenticateAsync().ConfigureAwait(continueOnCapturedContext: false);
				return;
			}
			ApplicationLog.WriteError(ex);
			throw;
		}
	}

	private void BeforeAccessNotification(TokenCacheNotificationArgs args)
	{
		// With no stored bytes, the client cache stays empty.
		if (serializedTokenCache == null)
		{
			return;
		}
		try
		{
			// The stored bytes are tried as MSAL v3 first, replacing any existing cache contents,
			// then as ADAL v3; if both fail, the errors are only logged.
			args.TokenCache.DeserializeMsalV3(serializedTokenCache, shouldClearExistingCache: true);
		}
		catch (Exception msalException)
		{
			ApplicationLog.WriteError(msalException);
			try
			{
				args.TokenCache.DeserializeAdalV3(serializedTokenCache);
			}
			catch (Exception adalException)
			{
				ApplicationLog.WriteError(adalException);
			}
		}
	}

	private void AfterAccessNotification(TokenCacheNotificationArgs args)
	{
		// The field is reserialized only when MSAL changed the cache; otherwise it keeps the bytes
		// loaded earlier.
		if (args.HasStateChanged)
		{
			serializedTokenCache = args.TokenCache.SerializeMsalV3();
		}
	}
}
