global using AppUpdater;
global using WindowsNetworking;
