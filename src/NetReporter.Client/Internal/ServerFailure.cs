/*
 * Pairs an exception with the render job identifier it relates to, which may be absent.
 */
namespace NetReporter.Client.Internal;

internal sealed record ServerFailure(Exception Exception, Guid? RenderJobId);
