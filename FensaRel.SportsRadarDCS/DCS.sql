-- The SQL Server schema that DCS writes to: one row per run in SR3600DataSeries, one row per reading in SR3600Data.
CREATE DATABASE [DCS];
GO
USE [DCS];
GO
CREATE TABLE [dbo].[SR3600DataSeries] (
    [series_id]            INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [system_name]          NVARCHAR(100) NULL,
    [start_date]           DATETIME NOT NULL,
    [end_date]             DATETIME NULL,
    [calibration_factor]   REAL NULL,
    [channel_name]         NVARCHAR(100) NULL,
    [property_id]          NVARCHAR(100) NULL,
    [property_description] NVARCHAR(255) NULL,
    [data_points]          INT NULL
);
GO
CREATE TABLE [dbo].[SR3600Data] (
    [series_id]     INT NULL REFERENCES [dbo].[SR3600DataSeries] ([series_id]),
    [dcs_time]      DATETIME NOT NULL,
    [dcs_speed_mph] FLOAT NOT NULL,
    [dcs_speed_kph] FLOAT NOT NULL
);
GO
