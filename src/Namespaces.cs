// Namespaces of the module that the control's files import; their types live in the rest of the module.
namespace EvriRen.Utils.WebUtility { }
namespace EvriRen.Utils.Xml { }
namespace EvriRen.Modules.LanraVexNews.Components { }
namespace EvriRen.Modules.LanraVexNews.Export2Excell { }
namespace EvriRen.Modules.LanraVexNews.FrameworkHelpers { }
namespace EvriRen.Modules.LanraVexNews.Users { }
namespace EvriRen.Modules.LanraVexNews.AdminSettings { }
namespace EvriRen.Modules.LanraVexNews.Services.Util { }
namespace EvriRen.Modules.LanraVexNews.CustomFields { }
namespace EvriRen.Modules.LanraVexNews.Common.Settings { }
