/*
 * Declares the three-member Dir enum in the CysaLix.Core namespace.
 */
namespace CysaLix.Core {
    public enum Dir { R, L, N }
}
