/*
 * Delegate type for the external-function events raised and forwarded by ScriptingEngine.
 */
namespace norviLio
{
    public delegate void ExternalFunctionEventHandler(object sender, ExternalFunctionEventArgs e);
}
