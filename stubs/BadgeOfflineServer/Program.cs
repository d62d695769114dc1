// Stand-in for the badge-offline server (API, tus uploads, OSS-style objects); see BadgeOfflineServer.cs.
BadgeOfflineServer.Build(args).Run();
