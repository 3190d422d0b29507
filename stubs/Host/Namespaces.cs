// Stand-in for the host program's library: namespaces that the plug-in's using directives name
// but that it calls nothing from. Compiled into the plug-in itself, since a namespace without
// types does not reach another assembly.
namespace ADICtrls { }
namespace EvviNex { }
namespace CustomControls { }
namespace SigmaDeviceMapWidget { }
namespace Analog.FixInt.Algo { }
namespace Analog.BaseLib.Log { }
namespace Analog.BaseLib.Target { }
namespace Analog.BaseLib.Register { }
namespace Analog.BaseLib.Registers { }
namespace Analog.BaseLib.Dialogs { }
namespace Analog.BaseLib.Bin { }
namespace Analog.BaseLib.Backplane { }
namespace Analog.BaseLib.CommunicationHandlers { }
namespace Analog.BaseLib.Util { }
namespace Analog.BaseLib.IC.Util { }
namespace Analog.BaseLib.Common { }
namespace Analog.ADIDataLib.Util { }
namespace Analog.Debug { }
namespace Analog.CustomControls { }
