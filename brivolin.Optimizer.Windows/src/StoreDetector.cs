using System.Net.NetworkInformation;

namespace brivolin.Optimizer.Windows;
