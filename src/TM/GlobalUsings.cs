// The add-in writes LoggerClass.LoggerObj and Config.Cloud under "using TM;", which does not
// import nested namespaces; these aliases make both names resolve to the TM namespaces.
global using LoggerClass = TM.LoggerClass;
global using Config = TM.Config;
