/*
 * Declares the handler signature taking a sender and DBQueryEventArgs.
 */
namespace SQL
{
    public delegate void CommandErrorEventHandler(object sender, DBQueryEventArgs e);
}
