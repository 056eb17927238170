using ObtaZa.Core.Api;
using ObtaZa.Core.Crypto;

namespace Erp.Licensing.Client;

/// <summary>
/// A signed grant: the grant payload together with the signed envelope it arrived in. Used for
/// offline grants as well as for the end form; the caller distinguishes the two from the grant,
/// not from the envelope.
/// </summary>
public sealed record SignedGrant(GrantPayload Grant, SignedEnvelope Envelope);
