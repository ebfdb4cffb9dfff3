/*
 * Carries whether an action succeeded and the message to show.
 */
namespace Vigia.Agent.Web;

public sealed record ActionResult(bool Ok, string Mensaje);
