/*
 * Which product face shows, and what a product change calls for.
 */
namespace Syderio.Services
{
    public enum ProductFace { FloDrive, SydeRio }

    public enum ProductChange { None, SwitchNoticeOwed, TurnedToFloDrive }
}
