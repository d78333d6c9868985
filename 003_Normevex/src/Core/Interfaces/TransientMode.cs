/*
 * Tri-state transient flag; Undefined is zero, so an unassigned value reads as Undefined.
 */
namespace Normevex.Core.Interfaces {
    public enum TransientMode {
        Undefined = 0,
        InTransient = 1,
        NotInTransient = 2,
    }
}
