/*
 * Three completion kinds, with Unlimited as the default zero value.
 */
namespace LANLETRA.ProRender.Framework.Data
{
    public enum CompletionType
    {
        Unlimited = 0,
        Time = 1,
        Iterations = 2
    }
}
