/*
 * Delegate taking one string; the downloader passes its whole log.
 */
namespace Bootloader
{
    public delegate void dUpdate(string str);
}
