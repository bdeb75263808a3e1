namespace Rallano;
class PluginDetailModel{} class WebPreviewHost{} class ReleaseSetList{} class ProjectGroupSet{} class PluginConnectionModel{} class EstateViewModel{} enum WebPreviewMode{} class EstateRow{} class ArchetypeChoice{}
