/*
 * Signals a failed exchange with a board; the two-argument constructor keeps the underlying cause
 * as InnerException.
 */
namespace SeldaFen.App.Services.Usb;

/// <summary>通信故障（协议错误 / 超时 / 设备突然断开）。调用方只管 try/catch。</summary>
public sealed class UsbLinkException : Exception
{
    public UsbLinkException(string message) : base(message) { }
    public UsbLinkException(string message, Exception inner) : base(message, inner) { }
}
