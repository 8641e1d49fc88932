/*
 * Declares a plain five-value enum; no behavior is attached to any value.
 */
namespace Elleza.Core.Services;

public enum EffetBureau { Rien, Montrer, NouvelleTache, Assistant, Retour }
