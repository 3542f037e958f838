/*
 * Action options none or mail, with none as zero.
 */
using QuavaVex.Jws;

namespace QuavaVex.Jws
{
    public enum JwsActionsOptions
    {
        none,
        mail
    }
}
