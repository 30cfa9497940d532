global using AppUpdater;
global using JalviDexManager;
global using WindowsNetworking;
