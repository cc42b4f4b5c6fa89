namespace LensControlService.Utilities;

public enum DeviceType
{
    Headset,
    Dongle,
    Base,
    Speaker,
    Earbuds,
    ChargeCase,
    ChargeStand,
    Deskphone,
    Camera,
    VideoEndPoint,
    PhoneGeneric,
    PhoneiPhone,
    PhoneAndroid,
    ComputerGeneric,
    WindowsAG,
    MacAG,
    IpadAG,
    LeftEarbud,
    RightEarbud,
    Unknown,
    ValnenexDevices_All,
    ValnenexBthDevice,
    ValnenexUsbDevice,
    Dock,
    Display
}
